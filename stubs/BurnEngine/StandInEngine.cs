// Stand-in for Burn's native engine (the host program that loads a WiX bootstrapper application
// and cannot run here). It implements WiX's IBootstrapperEngine the plain way: string variables
// in memory, log lines kept, Detect/Plan/Apply/Quit recorded. Nothing is detected,
// planned or installed. The members the program never calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public sealed class StandInEngine : IBootstrapperEngine
    {
        /// <summary>HRESULT_FROM_WIN32(ERROR_NOT_FOUND): no such variable.</summary>
        public const int E_NOTFOUND = unchecked((int)0x80070490);

        /// <summary>HRESULT_FROM_WIN32(ERROR_MORE_DATA): the buffer is too small.</summary>
        public const int E_MOREDATA = unchecked((int)0x800700EA);

        public Dictionary<string, string> StringVariables { get; } = new Dictionary<string, string>();

        public List<KeyValuePair<LogLevel, string>> LogLines { get; } = new List<KeyValuePair<LogLevel, string>>();

        /// <summary>Detect, Plan, Apply and Quit as they were asked for, e.g. "Plan Install", "Quit 0".</summary>
        public List<string> Calls { get; } = new List<string>();

        public void GetPackageCount(out int pcPackages)
        {
            throw new NotSupportedException();
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies the value with its terminating null into wzValue when pcchValue characters fit it;
        /// otherwise sets pcchValue to the characters needed and returns E_MOREDATA, as Burn does.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            if (!StringVariables.TryGetValue(wzVariable, out var value))
            {
                return E_NOTFOUND;
            }
            if (wzValue == IntPtr.Zero || pcchValue < value.Length + 1)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            var chars = (value + "\0").ToCharArray();
            Marshal.Copy(chars, 0, wzValue, chars.Length);
            pcchValue = value.Length;
            return 0;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            throw new NotSupportedException();
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            throw new NotSupportedException();
        }

        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            throw new NotSupportedException();
        }

        public void Log(LogLevel level, string wzMessage)
        {
            LogLines.Add(new KeyValuePair<LogLevel, string>(level, wzMessage));
        }

        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            throw new NotSupportedException();
        }

        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash)
        {
            throw new NotSupportedException();
        }

        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath)
        {
            throw new NotSupportedException();
        }

        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword)
        {
            throw new NotSupportedException();
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null value removes the variable.
        /// </summary>
        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            if (wzValue == IntPtr.Zero)
            {
                StringVariables.Remove(wzVariable);
                return;
            }
            StringVariables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            throw new NotSupportedException();
        }

        public void CloseSplashScreen()
        {
            throw new NotSupportedException();
        }

        public void Detect(IntPtr hwndParent)
        {
            Calls.Add("Detect");
        }

        public void Plan(LaunchAction action)
        {
            Calls.Add($"Plan {action}");
        }

        public int Elevate(IntPtr hwndParent)
        {
            throw new NotSupportedException();
        }

        public void Apply(IntPtr hwndParent)
        {
            Calls.Add("Apply");
        }

        public void Quit(int dwExitCode)
        {
            Calls.Add($"Quit {dwExitCode}");
        }

        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout)
        {
            throw new NotSupportedException();
        }
    }
}
