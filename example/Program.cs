/*
 * Acts as a command-line host for the factory's geoprocessing tools. Each "--env name=value" pair
 * sets an environment first. With no other arguments the program lists every tool. Otherwise the
 * first remaining argument names a tool and the rest fill its parameters by position. The filled
 * parameters go through Validate, then IsLicensed, then Execute, and each message set is printed;
 * any error gives exit code 1. A text a data type cannot read becomes a labelled FormatException,
 * which Main prints as exit code 1.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools.Example
{
    /// <summary>
    /// Does the host's part: lists the factory's tools, or fills one tool's parameters from the
    /// command line, validates them, checks the licence and runs the tool.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Only FormatException is turned into exit code 1 here; any other exception that leaves
        /// Run is not caught.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            IGPFunctionFactory factory = new DDDAnalystSampleToolsFunctionFactory();
            IGPEnvironmentManager envMgr = new GPEnvironmentManagerClass();
            var texts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // A trailing "--env" with nothing after it falls to the else branch and is kept as
                // an ordinary text.
                if (args[i] == "--env" && i + 1 < args.Length)
                {
                    // The split limit of 2 keeps any later '=' in the value: "a=b=c" gives the
                    // name "a" and the value "b=c".
                    string[] pair = args[++i].Split('=', 2);
                    IGPEnvironment environment = envMgr.FindEnvironment(pair[0]);
                    environment.Value = CreateValue(environment.DataType, pair[0], pair.Length > 1 ? pair[1] : "");
                }
                else
                {
                    texts.Add(args[i]);
                }
            }

            // When there are no arguments, or only environment options, the tool list is printed
            // and nothing runs.
            if (texts.Count == 0)
            {
                IEnumGPName names = factory.GetFunctionNames();
                names.Reset();
                for (IGPName name = names.Next(); name != null; name = names.Next())
                {
                    Console.WriteLine(name.Name + "\t" + name.DisplayName + "\t" + name.Category);
                }
                return 0;
            }

            IGPFunction2 tool = factory.GetFunction(texts[0]) as IGPFunction2;
            if (tool == null)
            {
                Console.WriteLine("No tool named " + texts[0]);
                return 1;
            }

            IArray parameters = tool.ParameterInfo;
            // Texts after the tool name map to parameters by position, so texts[1] fills parameter
            // 0. Texts beyond the parameter count are ignored, and parameters beyond the texts
            // keep their defaults.
            for (int i = 0; i < parameters.Count && i + 1 < texts.Count; i++)
            {
                // "#" keeps the parameter as the tool made it: its default, not altered.
                if (texts[i + 1] == "#")
                {
                    continue;
                }
                IGPParameter parameter = (IGPParameter)parameters.get_Element(i);
                ((IGPParameterEdit3)parameter).Value = CreateValue(parameter.DataType, parameter.DisplayName, texts[i + 1]);
                ((IGPParameterEdit3)parameter).Altered = true;
            }

            // With updateValues true the tool's UpdateParameters may rewrite values, such as
            // adding a .lasd extension, before Execute sees them.
            IGPMessages messages = tool.Validate(parameters, true, envMgr);
            Print(messages);
            // Warnings are printed but do not stop the run; only an error does.
            if (messages.MaxSeverity == esriGPMessageType.esriGPMessageTypeError)
            {
                return 1;
            }
            // For the tools in this document, IsLicensed also initializes the product and checks
            // out the extension, so it runs before Execute.
            if (!tool.IsLicensed())
            {
                Console.WriteLine(tool.DisplayName + " is not licensed: the host's licence manager refuses the 3D Analyst extension.");
                return 1;
            }

            // A fresh message set keeps the validation messages from being printed a second time.
            messages = new GPMessagesClass();
            try
            {
                tool.Execute(parameters, new TrackCancel(), envMgr, messages);
            }
            catch (Exception e)
            {
                // Messages the tool added before it threw, such as a line that could not be read,
                // are printed before the exception text.
                Print(messages);
                Console.WriteLine(e.Message);
                return 1;
            }
            Print(messages);
            // A tool can report failure through an error message alone, without throwing, and that
            // still gives exit code 1.
            return messages.MaxSeverity == esriGPMessageType.esriGPMessageTypeError ? 1 : 0;
        }

        /// <summary>The value the text means for the data type; a text it cannot mean stops the program.</summary>
        private static IGPValue CreateValue(IGPDataType dataType, string label, string text)
        {
            try
            {
                // An unreadable text raises FormatException here, which gets the label added.
                return dataType.CreateValue(text);
            }
            catch (FormatException e)
            {
                // The label names the parameter or environment, so an unreadable skip count
                // reports as "Header Lines To Skip: " followed by the original message.
                throw new FormatException(label + ": " + e.Message, e);
            }
        }

        private static void Print(IGPMessages messages)
        {
            for (int i = 0; i < messages.Count; i++)
            {
                IGPMessage message = messages.get_Message(i);
                // Messages with an empty description are skipped.
                if (!string.IsNullOrEmpty(message.Description))
                {
                    Console.WriteLine(message.Type + " " + message.ErrorCode + ": " + message.Description);
                }
            }
        }
    }
}
