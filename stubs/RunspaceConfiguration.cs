// Stand-in for Windows PowerShell's RunspaceConfiguration, which PowerShell 7 no longer has.
// It holds the SDK's InitialSessionState and hands the work on to it: a snap-in is imported
// as the module of that name or path, as PowerShell 7 loads modules where snap-ins were loaded.
namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private InitialSessionState myInitialSessionState = InitialSessionState.CreateDefault();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            myInitialSessionState.ImportPSModule(name);
            // A name that loads nothing fails when the runspace opens instead of being ignored.
            myInitialSessionState.ThrowOnRunspaceOpenError = true;
            warning = null;
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration rc)
        {
            return rc.myInitialSessionState;
        }
    }
}
