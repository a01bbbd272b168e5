using System;
using System.Windows;

namespace Zennedex.CalligraphyMaker.Example
{
    /// <summary>
    /// The host's part, for a try without CorelDRAW: the docker in a window, over the
    /// CorelDRAW stand-in from stubs/. Runs on Windows only.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new StandIn.CorelDraw.Application("CorelDRAW", "Version 24.5", 24);
            new Application().Run(new Window
            {
                Title = "Calligraphy Maker",
                Width = 420,
                Height = 720,
                Content = new Docker(app),
            });
        }
    }
}
