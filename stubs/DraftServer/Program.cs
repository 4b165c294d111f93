/*
 * STAND-IN: not the real drafting service, which is not part of this code. Starts DraftServer on
 * localhost, on the port given as the first argument or 5080, until the process is stopped (Ctrl+C). Sign-in
 * codes are printed here, in place of the email a real server would send.
 */
using ZalriRa.Stubs;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 5080;
using var server = new DraftServer(port, Console.Out);
Console.WriteLine($"ZalriRa drafting stand-in on {server.Url}; set ZALRIRA_API_URL={server.Url} for the app. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
