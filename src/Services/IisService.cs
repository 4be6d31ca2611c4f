/*
 * Runs IIS administration commands as hidden child processes and returns the text they print.
 * GetSites starts PowerShell, writes its commands to standard input and reads both output streams
 * itself. The three application pool methods build an appcmd argument list and hand the process to
 * ProcessWrapper.StartProcess. Each call creates a fresh ProcessWrapper, so each process and its
 * captured text belong to that call alone. Callers read Output, Error or ToProcessString from the
 * returned wrapper.
 */
using System.Diagnostics;
using System.IO;

namespace Migration.Core.Services
{
    public class IisService :  BaseService
    {       
        /// <summary>
        /// The site listing is read into Output, and the error text into Error.
        /// </summary>
        public ProcessWrapper GetSites(string workingFolderPath)
        {          
            var p = new ProcessWrapper();
            var process = p.CliProcess;
            process.StartInfo.WorkingDirectory = workingFolderPath;
            process.StartInfo.FileName = "powershell";

            // If Start returns false, the wrapper comes back with empty Output and Error.
            // CliProcessStarted and CliProcessExited are not set on this path, so they stay false
            // even after a run; Output and Error are the result.
            if (process.Start())
            {
                // Disposing the writer closes PowerShell's standard input, which ends the command
                // stream so the shell can exit and ReadToEnd below can return.
                using (StreamWriter sw = process.StandardInput)
                {
                    sw.WriteLine(@"Import-Module -Name ""WebAdministration""");
                    sw.WriteLine(@"Get-ChildItem –Path ""IIS:\Sites""");
                }
                // Both streams are read while PowerShell runs, so a full pipe cannot block it.
                var error = process.StandardError.ReadToEndAsync();
                p.Output = process.StandardOutput.ReadToEnd();
                p.Error = error.Result;
                process.WaitForExit();
            }

            return p;
        }

        public ProcessWrapper StartApplicationPool(string workingFolderPath, string iisApplicationPoolName)
        {
            var p = new ProcessWrapper();
            var process = p.CliProcess;
            process.StartInfo.WorkingDirectory = workingFolderPath;
            process.StartInfo.FileName = "C:/Windows/SysWOW64/inetsrv/appcmd";
            process.StartInfo.ArgumentList.Add("start");
            process.StartInfo.ArgumentList.Add("apppool");
            // A null pool name is passed as an empty argument; each ArgumentList entry stays one
            // argument, even when a name contains spaces.
            process.StartInfo.ArgumentList.Add(iisApplicationPoolName ?? string.Empty);
            p.StartProcess();
            return p;
        }
        public ProcessWrapper StopApplicationPool(string workingFolderPath, string iisApplicationPoolName)
        {
            var p = new ProcessWrapper();
            var process = p.CliProcess;
            process.StartInfo.WorkingDirectory = workingFolderPath;
            process.StartInfo.FileName = "C:/Windows/SysWOW64/inetsrv/appcmd";
            process.StartInfo.ArgumentList.Add("stop");
            process.StartInfo.ArgumentList.Add("apppool");
            process.StartInfo.ArgumentList.Add(iisApplicationPoolName ?? string.Empty);
            p.StartProcess();
            return p;
        }

        public ProcessWrapper RecycleApplicationPool(string workingFolderPath, string iisApplicationPoolName)
        {
            var p = new ProcessWrapper();
            var process = p.CliProcess;
            process.StartInfo.WorkingDirectory = workingFolderPath;
            process.StartInfo.FileName = "C:/Windows/SysWOW64/inetsrv/appcmd";
            process.StartInfo.ArgumentList.Add("recycle");
            process.StartInfo.ArgumentList.Add("apppool");
            process.StartInfo.ArgumentList.Add(iisApplicationPoolName ?? string.Empty);
            p.StartProcess();
            return p;
        }


        /// <summary>
        /// Holds one process together with its start and exit flags and the text it wrote to its
        /// output and error streams.
        /// </summary>
        public class ProcessWrapper
        {
            public Process CliProcess { get; set; }
            public bool CliProcessStarted { get; set; }
            public bool CliProcessExited { get; set; }
            public string Output { get; set; }
            public string Error { get; set; }
            public ProcessWrapper()
            {
                CliProcess = new Process();
                CliProcess.StartInfo.Verb = "runas";
                CliProcess.StartInfo.UseShellExecute = false;
                CliProcess.StartInfo.CreateNoWindow = true;
                CliProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Redirecting the streams needs UseShellExecute set to false, and StartProcess and
                // GetSites read from these streams.
                CliProcess.StartInfo.RedirectStandardInput = true;
                CliProcess.StartInfo.RedirectStandardOutput = true;
                CliProcess.StartInfo.RedirectStandardError = true;
                CliProcessStarted = false;
                CliProcessExited = false;
                Output = string.Empty;
                Error = string.Empty;
            }
            /// <summary>
            /// Uses the given process as it is, so StartProcess can read its streams only if output
            /// and error are already redirected on it.
            /// </summary>
            public ProcessWrapper(Process process, bool processStarted = false, bool processExited = false, string output = "", string error = "")
            {
                CliProcess = process;
                CliProcessStarted = processStarted;
                CliProcessExited = processExited;
                Output = output;
                Error = error;
            }

            /// <summary>
            /// Returns true once the process has started and been waited on. If Start returns
            /// false, the result is false, and Output and Error keep their earlier values.
            /// </summary>
            public bool StartProcess()
            {
                CliProcessStarted = CliProcess.Start();
                CliProcessExited = false;
                if (CliProcessStarted)
                {
                    // Error is read while Output is read to its end, so a full error pipe cannot
                    // block the process.
                    var error = CliProcess.StandardError.ReadToEndAsync();
                    Output = CliProcess.StandardOutput.ReadToEnd();
                    Error = error.Result;
                    CliProcess.WaitForExit();
                    CliProcessExited = true;
                }
                return CliProcessExited;              
            }

            /// <summary>
            /// Error is used only when Output is null, empty or whitespace: Output "  " with Error
            /// "denied" gives "denied", and if both are empty the empty Error is returned.
            /// </summary>
            public string ToProcessString()
            {
                var result = Output;

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = Error;
                }

                return result;
            }
        }
    }  
}
