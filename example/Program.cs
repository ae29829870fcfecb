// The example's start: boots the session and hands each line of standard input to the game's console.
using System;

namespace Villagers.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : System.IO.Path.Combine(Environment.CurrentDirectory, "run");
            Session.Output += line => System.Console.WriteLine(line);
            Session.Start(root);
            Session.Step(20);
            string line;
            while ((line = System.Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Session.Type(line);
            return 0;
        }
    }
}
