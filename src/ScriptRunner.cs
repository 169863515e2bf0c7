using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;

namespace DDDAnalystSampleTools
{
    /// <summary>
    /// Runs a tool's Python script with Python 3. The script gets the parameters' texts as its
    /// arguments in ParameterInfo order, an empty value as "#". Each line it prints becomes a
    /// message; a failing script becomes an error message and a throw, as the sibling tools fail.
    /// </summary>
    public class ScriptRunner
    {
        private IGPUtilities m_GPUtilities;

        public ScriptRunner()
        {
            m_GPUtilities = new GPUtilitiesClass();
        }

        /// <summary>
        /// Runs the script at scriptPath, which is taken relative to this assembly's folder when it
        /// is not rooted, and waits for it to end. A non-zero exit code, a script that cannot be
        /// started or a cancel add errors and throw.
        /// </summary>
        public void RunScript(string scriptPath, IArray paramvalues, ITrackCancel TrackCancel, IGPEnvironmentManager envMgr, IGPMessages Messages)
        {
            string script = scriptPath;
            if (!Path.IsPathRooted(script))
            {
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                script = Path.GetFullPath(Path.Combine(assemblyFolder, script));
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("python3");
            startInfo.ArgumentList.Add(script);
            for (int i = 0; i < paramvalues.Count; i++)
            {
                IGPParameter parameter = (IGPParameter)paramvalues.get_Element(i);
                IGPValue value = m_GPUtilities.UnpackGPValue(parameter);
                string text = (value == null || value.IsEmpty()) ? "" : value.GetAsText();
                startInfo.ArgumentList.Add(string.IsNullOrEmpty(text) ? "#" : text);
            }
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;

            List<string> errorLines = new List<string>();
            bool cancelled = false;
            int exitCode;
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Messages.AddError(100, "Unable to run python3 on " + script + ": " + e.Message);
                throw new Exception();
            }

            using (process)
            {
                // stderr is gathered on its own thread while stdout is read here, so neither pipe
                // can fill up and stall the script.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (errorLines)
                        {
                            errorLines.Add(e.Data);
                        }
                    }
                };
                process.BeginErrorReadLine();

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Messages.AddMessage(line);
                    if (TrackCancel != null && !TrackCancel.Continue())
                    {
                        cancelled = true;
                        process.Kill(true);
                        break;
                    }
                }
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            if (cancelled)
            {
                Messages.AddError(100, "The script " + Path.GetFileName(script) + " was cancelled.");
                throw new Exception();
            }

            // What the script wrote to stderr is a warning while it succeeds and an error when it
            // fails.
            foreach (string errorLine in errorLines)
            {
                if (exitCode == 0)
                {
                    Messages.AddWarning(errorLine);
                }
                else
                {
                    Messages.AddError(100, errorLine);
                }
            }
            if (exitCode != 0)
            {
                Messages.AddError(100, "The script " + Path.GetFileName(script) + " failed with exit code " + exitCode + ".");
                // The messages carry the details; the bare exception tells the framework that the
                // tool failed.
                throw new Exception();
            }
        }
    }
}
