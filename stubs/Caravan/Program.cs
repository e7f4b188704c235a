// Stand-in for the game client (CustomString.ClientExecute, Caravan.exe), and, copied into the CDN
// stand-in as launcher/windows/CVLauncher.exe, for a newer launcher build: it prints its own name
// and the arguments it got, then ends.
internal static class Program
{
    static void Main(string[] args)
    {
        System.Console.WriteLine("{0} {1}", System.AppDomain.CurrentDomain.FriendlyName, string.Join(" ", args));
    }
}
