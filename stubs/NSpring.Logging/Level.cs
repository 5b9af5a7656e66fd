// Stands in for the NSpring logging library: its Level, with only the members that src/Log.cs
// calls.
using System.Collections.Generic;

namespace NSpring.Logging
{
   /// <summary>
   /// A named priority. A logger writes an event whose level's priority is not below its own.
   /// </summary>
   public sealed class Level {
      private static Dictionary<string, Level> m_levels = new Dictionary<string, Level>();

      public static readonly Level All       = CreateLevel(int.MinValue, "All");
      public static readonly Level Debug     = CreateLevel(10000, "Debug");
      public static readonly Level Verbose   = CreateLevel(20000, "Verbose");
      public static readonly Level Config    = CreateLevel(30000, "Config");
      public static readonly Level Info      = CreateLevel(40000, "Info");
      public static readonly Level Warning   = CreateLevel(50000, "Warning");
      public static readonly Level Exception = CreateLevel(60000, "Exception");
      public static readonly Level None      = CreateLevel(int.MaxValue, "None");

      private Level(int priority, string name)
      {
         Priority = priority;
         Name = name;
      }

      public int Priority { get; private set; }

      public string Name { get; private set; }

      /// <summary>
      /// Makes a level that GetLevel finds by its name from then on.
      /// </summary>
      public static Level CreateLevel(int priority, string name)
      {
         Level level = new Level(priority, name);
         lock (m_levels) {
            m_levels[name] = level;
         }
         return level;
      }

      /// <summary>
      /// Returns the level of exactly that name, or null when none has it.
      /// </summary>
      public static Level GetLevel(string name)
      {
         Level level;
         lock (m_levels) {
            m_levels.TryGetValue(name, out level);
         }
         return level;
      }
   }
}
