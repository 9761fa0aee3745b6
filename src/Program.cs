/*
 * Runs Velopack's startup hooks first, then creates, initialises and runs the WPF App.
 */
using System;
using Velopack;

namespace Tormetec.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
