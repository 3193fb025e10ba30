/*
 * Runs a console chess engine. Main builds string defaults, derives an action from the first
 * argument, and creates Settings from the program name, defaults and action. Only for Load does it
 * run the game loop, and afterwards, unless the status is Failure, it builds a second Settings
 * from the game's settings with Install.
 */
namespace X3
{
    using System;
    using System.Collections;

    internal class Program
    {
        private static void Configure(Hashtable defaults)
        {
            // Values are stored as strings, so booleans become "True" or "False".
            defaults["Generator"] = GeneratorType.Basic.ToString();
            defaults["Hash"] = true.ToString();
            defaults["Random"] = false.ToString();
            defaults["Post"] = false.ToString();
            defaults["Hard"] = false.ToString();
        }

        private static Action GetAction(string param)
        {
            Action action = Action.Load;
            if (!string.IsNullOrEmpty(param))
            {
                // A letter counts only at index 0 or 1 of the trimmed, lower-cased text, so "-i"
                // gives Install and "help" stays Load.
                if ((param.ToLower().Trim().IndexOf('i') < 2) && (param.ToLower().Trim().IndexOf('i') > -1))
                {
                    action = Action.Install;
                }
                // Checked after 'i', so "/iu" gives Uninstall; "uninstall" has 'i' at index 2, so
                // only 'u' counts.
                if ((param.ToLower().Trim().IndexOf('u') < 2) && (param.ToLower().Trim().IndexOf('u') > -1))
                {
                    action = Action.Uninstall;
                }
            }
            return action;
        }

        private static string MyName()
        {
            // The domain name ends in ".exe" on .NET Framework and has no extension on .NET; only a
            // present ".exe" is cut off.
            return AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
        }

        private static void Game(ref Settings settings)
        {
            ChessEngine engine = new ChessEngine(ref settings);
            engine.Info("3.16 (draw claims)");
            do
            {
                // The reply is written with no newline added, and the loop runs at least once.
                Console.Out.Write(engine.PerformAction(Console.In.ReadLine()));
            }
            while (engine.Active);
        }

        private static void Main(string[] args)
        {
            Settings settings;
            Hashtable defaults = new Hashtable();
            Configure(defaults);
            string param = "";
            if (args.Length > 0)
            {
                param = args[0];
            }
            settings = new Settings(MyName(), defaults, GetAction(param));
            // For Install and Uninstall nothing follows the Settings constructor.
            if (settings.Action == Action.Load)
            {
                Game(ref settings);
                if (settings.Status != Status.Failure)
                {
                    new Settings(MyName(), settings, Action.Install);
                }
            }
        }
    }
}
