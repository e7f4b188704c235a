// Stand-in for Windows Installer uninstalling the product: it loads the custom action and calls
// Uninstall with an empty saved state, the host's part that Mono's installutil does not do.
internal static class Program
{
    static void Main()
    {
        new InstallerCustomAction.CustomAction().Uninstall(new System.Collections.Hashtable());
    }
}
