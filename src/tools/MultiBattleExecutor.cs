/*
 * Runs many simulated battles between one attacker and one defender in parallel and folds the
 * outcomes into one BattleResult. It also keeps a static history of results, merges each new run
 * into it and writes it to cache/results.json. Load replaces the history from that file and Save
 * writes the whole list back. If Execute runs before Load, the next Save writes a list without the
 * file's earlier entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using log4net.Core;
using ElementalKingdoms.core;



namespace ElementalKingdoms.tools
{
    public class MultiBattleExecutor
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by every executor; Execute changes it only on the calling thread, after the
        /// parallel loop ends.
        /// </summary>
        public static List<BattleResult> Results = new List<BattleResult>();
        private User Defender;
        private User Attacker;
        public MultiBattleExecutor(User attacker, User defender)
        {
            this.Attacker = attacker;
            this.Defender = defender;
            
        }
        private Battle InitializeBattle()
        {
            return new Battle(this.Attacker, this.Defender);
        }

        public BattleResult Execute(int maxMilliseconds)
        {
            int iterations = Properties.Settings.Default.numberOfSimulations;

            BattleResult result = new BattleResult(iterations, Attacker, Defender);

            // The level returned here is restored after the run, so logging is held at Warn only
            // while the battles play.
            Level defLevel = Util.SetLoglevel(Level.Warn);

            Stopwatch watch = Stopwatch.StartNew();
            int totalIterations = 0;

            object locker = new object();

          

            // Each iteration builds a new Battle and plays rounds until it reports Finished; up to
            // 64 iterations run at once.
            Parallel.For(0, iterations, new ParallelOptions() { MaxDegreeOfParallelism = 64 }, (i, loopState) =>
            {
                var b = this.InitializeBattle(); //initialize a new battle from the attacker perspective
                while (!b.Finished)
                {
                    b.Round(); //execute one round
                }
                // Several battles can finish at the same time, so every update to the shared
                // result and counter happens under this one lock.
                lock (locker)
                {
                    totalIterations++;
                    result.SumMerit += b.Merit;
                    result.MaxMerit = Math.Max(b.Merit, result.MaxMerit);
                    result.MinMerit = Math.Min(b.Merit, result.MinMerit);
                    // A battle that lasted 120 rounds counts toward both the fifty tally and the
                    // hundred tally.
                    if (b.Rounds.Count >= 50)
                    {
                        result.NumberOfTimesReachedRoundFifty += 1;
                    }
                    if (b.Rounds.Count >= 100)
                    {
                        result.NumberOfTimesReachedRoundHundred += 1;
                    }


                    result.SumRounds += b.Rounds.Count;
                    result.MaxRounds = Math.Max(b.Rounds.Count, result.MaxRounds);
                    result.MinRounds = Math.Min(b.Rounds.Count, result.MinRounds);
                    if (b.Win)
                    {
                        result.RoundsWon += 1;
                    }

                    // With a positive limit, any finished iteration whose index is 10 or more
                    // stops the loop once the limit has passed. Break still lets iterations that
                    // are already running, and those with lower indices, finish.
                    if (maxMilliseconds > 0 && i >= 10 && watch.ElapsedMilliseconds >= maxMilliseconds)
                    {
                        loopState.Break();
                    }
                }
               
            });

            // The number of battles actually finished replaces the planned number, so the totals
            // match when the time limit cuts the run short.
            result.Iterations = totalIterations;
            watch.Stop();
            long time = watch.ElapsedMilliseconds;
            log.InfoFormat("Finished {0} attacks in {1} ms.", result.Iterations, time);
            log.Info(result);

            Util.SetLoglevel(defLevel);
            result = AddResult(result);
            return result;
        }

        /// <summary>
        /// A result that matches an earlier fight is added into that entry: counts and sums add up,
        /// maxima and minima combine, and the stored entry is returned. Otherwise the new result
        /// itself joins the history. The whole history is saved in either case.
        /// </summary>
        private BattleResult AddResult(BattleResult result)
        {
            BattleResult fight = result;
            bool found = false;
            foreach(BattleResult fightHistory in Results)
            {
                if(result.IsSameFight(fightHistory))
                {
                    fightHistory.Iterations += result.Iterations;
                    fightHistory.MaxMerit = Math.Max(fightHistory.MaxMerit, result.MaxMerit);
                    fightHistory.MaxRounds = Math.Max(fightHistory.MaxRounds, result.MaxRounds);
                    fightHistory.MinMerit = Math.Min(fightHistory.MinMerit, result.MinMerit);
                    fightHistory.MinRounds = Math.Min(fightHistory.MinRounds, result.MinRounds);
                    fightHistory.SumMerit += result.SumMerit;
                    fightHistory.SumRounds += result.SumRounds;
                    fightHistory.NumberOfTimesReachedRoundFifty += result.NumberOfTimesReachedRoundFifty;
                    fightHistory.NumberOfTimesReachedRoundHundred += result.NumberOfTimesReachedRoundHundred;
                    fightHistory.RoundsWon += result.RoundsWon;
                    found = true;
                    fight = fightHistory;
                    break;
                }

            }
            if (!found)
            {
                Results.Add(result);

            }
            Save();
            return fight;
            
        }

        //load the results file...
        public static void Load()
        {
            // A missing file leaves the current history unchanged.
            string path = "cache/results.json";
            if (!File.Exists(path))
            {
                return;
            }

            using (StreamReader r = new StreamReader(path, Encoding.UTF8))
            {

                var json = r.ReadToEnd();

                Results = JsonConvert.DeserializeObject<List<BattleResult>>(json);

            }

        }
      
        public static void Save()
        {
            string serialized = JsonConvert.SerializeObject(Results, Formatting.Indented);
            File.WriteAllText("cache/results.json", serialized);
        }

        
        
    }
}
