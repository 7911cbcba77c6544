// Plays Android's part: starts MainActivity with its launch intent (an app link when a URI is
// given) and runs the main loop, with the text screen's commands read from standard input.
using System;
using System.Threading;
using Android.Content;
using Xamarin.Forms.Platform.Android;

var loop = new MainLoop();
var activity = new Sign.Droid.MainActivity
{
    Intent = args.Length > 0 ? new Intent(Intent.ActionView, Android.Net.Uri.Parse(args[0])) : new Intent(Intent.ActionMain)
};
Screen.Echo = true;
loop.Post(() => activity.PerformCreate(null));
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var command = line;
        loop.Post(() => Screen.Current.Execute(command));
    }
    loop.Post(loop.Quit);
}) { IsBackground = true }.Start();
loop.Run();
