// Stand-in for the Firebase services the app talks to: the browser sign-in page (Google/Apple
// through Firebase Auth), Firebase's token endpoint and the Firestore REST API. It is not Firebase:
// users, tokens and documents live in memory until it stops.
// Usage: dotnet run --project stubs/FirebaseStub -- 9099
using FirebaseStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 9099;
using var server = new FirebaseStubServer(port);
server.Start();
Console.WriteLine($"Firebase stand-in listening on {server.BaseAddress} (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
