/*
 * Bundles the options for starting a PLC application after an image upload; the defaults give a
 * normal run with nothing cleared.
 */
using RALROVO.Drivers.SscpParser;

namespace RALROVO.ValvaFen.CmdTool
{
    public class StartPlcApplicationParameters
    {
        public RunMode RunMode { get; set; }
        public bool ClearFlashVariables { get; set; }
        public bool ClearRetainVariables { get; set; }
        public bool ClearManualModes { get; set; }
        /// <summary>
        /// Unlike the other clear flags, this is not passed to the start call; it triggers a
        /// separate directory clear first, and only on controllers that support OEM parameters.
        /// </summary>
        public bool ClearOemParameters { get; set; }
        public bool RunAsColdRestart { get; set; }

        public StartPlcApplicationParameters(RunMode runMode = RunMode.Normal, bool clearFlashVariables = false, bool clearRetainVariables = false, bool clearManualModes = false, bool clearOemParameters = false, bool runAsColdRestart = false)
        {
            this.RunMode = runMode;
            this.ClearFlashVariables = clearFlashVariables;
            this.ClearRetainVariables = clearRetainVariables;
            this.ClearManualModes = clearManualModes;
            this.ClearOemParameters = clearOemParameters;
            this.RunAsColdRestart = runAsColdRestart;
        }
    }
}
