using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using Xunit;

namespace DDDAnalystSampleTools.Tests
{
    /// <summary>
    /// Runs a tool as the host does: the factory creates it by name, each text fills one parameter
    /// through its data type's CreateValue ("" empties it; "#" keeps the tool's default, not altered) and is marked altered, as a user's edit is, Validate must give no error,
    /// IsLicensed is checked (the stand-in licence manager refuses), and Execute runs behind it.
    /// </summary>
    internal static class ToolRunner
    {
        public static IGPMessages Run(string toolName, params string[] texts)
        {
            return Run(toolName, new GPEnvironmentManagerClass(), texts);
        }

        public static IGPMessages Run(string toolName, IGPEnvironmentManager envMgr, params string[] texts)
        {
            return Run(toolName, envMgr, true, texts);
        }

        /// <summary>
        /// As Run, with the updateValues flag that the host passes to Validate: true as a dialog
        /// does (UpdateParameters runs), false as a script does (the values stay as given).
        /// </summary>
        public static IGPMessages Run(string toolName, IGPEnvironmentManager envMgr, bool updateValues, params string[] texts)
        {
            return Run(toolName, envMgr, updateValues, out IArray parameters, texts);
        }

        /// <summary>As Run; also hands back the parameters after Execute, for a tool's derived outputs.</summary>
        public static IGPMessages Run(string toolName, out IArray parameters, params string[] texts)
        {
            return Run(toolName, new GPEnvironmentManagerClass(), true, out parameters, texts);
        }

        private static IGPMessages Run(string toolName, IGPEnvironmentManager envMgr, bool updateValues, out IArray parameters, string[] texts)
        {
            IGPFunction2 tool = (IGPFunction2)new DDDAnalystSampleToolsFunctionFactory().GetFunction(toolName);
            parameters = Fill(tool, texts);
            IGPMessages validation = tool.Validate(parameters, updateValues, envMgr);
            Assert.True(validation.MaxSeverity != esriGPMessageType.esriGPMessageTypeError, Text(validation));
            Assert.False(tool.IsLicensed());

            IGPMessages messages = new GPMessagesClass();
            try
            {
                tool.Execute(parameters, new TrackCancel(), envMgr, messages);
            }
            catch (Exception e)
            {
                throw new ToolFailedException(messages, e);
            }
            return messages;
        }

        /// <summary>Validates the texts as the host does before Execute and returns the messages.</summary>
        public static IGPMessages Validate(string toolName, params string[] texts)
        {
            IGPFunction2 tool = (IGPFunction2)new DDDAnalystSampleToolsFunctionFactory().GetFunction(toolName);
            return tool.Validate(Fill(tool, texts), true, new GPEnvironmentManagerClass());
        }

        public static string Text(IGPMessages messages)
        {
            var lines = new List<string>();
            for (int i = 0; i < messages.Count; i++)
            {
                IGPMessage message = messages.get_Message(i);
                lines.Add(message.Type + " " + message.ErrorCode + ": " + message.Description);
            }
            return string.Join(Environment.NewLine, lines);
        }

        private static IArray Fill(IGPFunction2 tool, string[] texts)
        {
            IArray parameters = tool.ParameterInfo;
            for (int i = 0; i < texts.Length && i < parameters.Count; i++)
            {
                if (texts[i] == "#")
                {
                    continue;
                }
                IGPParameter parameter = (IGPParameter)parameters.get_Element(i);
                ((IGPParameterEdit3)parameter).Value = parameter.DataType.CreateValue(texts[i]);
                ((IGPParameterEdit3)parameter).Altered = true;
            }
            return parameters;
        }
    }

    /// <summary>A tool's Execute threw; the messages it added say why.</summary>
    internal class ToolFailedException : Exception
    {
        public ToolFailedException(IGPMessages messages, Exception inner)
            : base(ToolRunner.Text(messages), inner)
        {
            Messages = messages;
        }

        public IGPMessages Messages { get; }
    }
}
