// The start: does Unity's part for the scripts in src/. It builds the scene, runs about 60 frames a
// second in real time, and passes each typed line on between frames (see the README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Scene scene = Scene.Load(Directory.GetCurrentDirectory(), args.Contains("--manufacturing"));
        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        bool ended = false;
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) { typed.Enqueue(line); }
            Volatile.Write(ref ended, true);
        });
        reader.IsBackground = true;
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            bool inputEnded = Volatile.Read(ref ended);
            while (typed.TryDequeue(out string line))
            {
                if (line.Trim() == "quit") { return; }
                string output = scene.Command(line);
                if (output != "") { Console.WriteLine(output); }
            }
            if (inputEnded) { return; }
            double now = clock.Elapsed.TotalSeconds;
            Engine.Step((float)(now - last));
            last = now;
            Thread.Sleep(16);
        }
    }
}
