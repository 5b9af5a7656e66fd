// Stands in for the NSpring logging library: its PatternEventFormatter, with only the members
// that src/Log.cs calls.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

using NSpring.Logging.DataFormatters;

namespace NSpring.Logging.EventFormatters
{
   /// <summary>
   /// Formats an event by its pattern: {ts} the local time, {z} its UTC offset, {ln} the level's
   /// name, {ln:Nw} its first N characters and {msg} the message. Other text is copied as it is.
   /// </summary>
   public class PatternEventFormatter {
      private static Regex m_token = new Regex(@"\{(?:(ts|z|msg)|ln(?::(\d+)w)?)\}");

      private string m_pattern;

      public PatternEventFormatter(string pattern)
      {
         m_pattern = pattern;
      }

      /// <summary>
      /// Written after each event.
      /// </summary>
      public string Suffix { get; set; } = "";

      public FlatDataFormatter DataFormatter { get; set; }

      public string Format(DateTime time, Level level, string message)
      {
         return m_token.Replace(m_pattern, delegate(Match token) {
            switch (token.Groups[1].Value) {
               case "ts":
                  return time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
               case "z":
                  return time.ToString("zzz", CultureInfo.InvariantCulture);
               case "msg":
                  return message;
            }
            string name = level.Name;
            if (token.Groups[2].Success) {
               name = name.Substring(0, Math.Min(int.Parse(token.Groups[2].Value), name.Length));
            }
            return name;
         }) + Suffix;
      }
   }
}
