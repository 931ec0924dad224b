using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ElementalKingdoms.helpers;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace ElementalKingdoms
{
    /// <summary>
    /// One Random per thread, since battles run in parallel. Each is seeded from a shared,
    /// locked Random so threads started at the same tick still differ.
    /// </summary>
    public static class ThreadSafeRandom
    {
        private static readonly Random Seeder = new Random();

        [ThreadStatic]
        private static Random Local;

        public static Random ThisThreadsRandom
        {
            get
            {
                if (Local == null)
                {
                    lock (Seeder)
                    {
                        Local = new Random(Seeder.Next());
                    }
                }
                return Local;
            }
        }
    }

    public static class Util
    {
        private static readonly string[] Syllables = { "ka", "ro", "mi", "ta", "len", "dor", "su", "vi", "nar", "el", "bo", "zu", "fi", "gar", "the", "os" };

        /// <summary>
        /// A fresh random nickname on each call: three syllables and a two-digit number.
        /// </summary>
        public static string GenerateName()
        {
            Random random = ThreadSafeRandom.ThisThreadsRandom;
            string name = "";
            for (int i = 0; i < 3; i++)
            {
                name += Syllables[random.Next(Syllables.Length)];
            }
            return char.ToUpper(name[0]) + name.Substring(1) + random.Next(10, 100);
        }

        public static string GetFilenameFriendlyCurrentTime()
        {
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        }

        /// <summary>
        /// Sets the root logger's level and returns the level it had.
        /// </summary>
        public static Level SetLoglevel(Level level)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            Level old = hierarchy.Root.Level;
            hierarchy.Root.Level = level;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
            return old;
        }

        /// <summary>
        /// n distinct random items of the list (all of them when it holds fewer).
        /// </summary>
        public static IEnumerable<T> TakeRandom<T>(IEnumerable<T> list, int n)
        {
            List<T> copy = list.ToList();
            copy.Shuffle();
            return copy.Take(n);
        }

        /// <summary>
        /// True p percent of the time.
        /// </summary>
        public static bool PercentChance(int p)
        {
            return ThreadSafeRandom.ThisThreadsRandom.Next(100) < p;
        }
    }
}
