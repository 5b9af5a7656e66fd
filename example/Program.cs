// The library's example: uses Log.log as the kernel does, then prints the file it wrote.
using System;
using System.IO;

namespace Mironex.TerraVista.Example
{
   public class Program {
      public static void Main()
      {
         Log.log.Open();
         Log.log.logConfig("Settings read from App.config");
         Log.log.logInfo("Kernel starting");
         LoadTerrain();
         Log.log.logWarning("Disk space is low");
         Log.log.logException("Could not open the terrain cache");
         Log.log.Close();

         // Read only after Close, because buffered events reach the file only on Flush or Close.
         Console.Write(File.ReadAllText("example.log"));
      }

      private static void LoadTerrain()
      {
         // Entering a method indents what is logged until the matching leave.
         Log.log.logEnteringMethod("LoadTerrain");
         int tiles = 15;
         Log.log.logVerbose("Read " + tiles + " tiles");
         // With 15 tiles this check fails, so it writes "Expected 16 tiles" followed by the
         // caller's stack frames.
         Log.log.assert(tiles == 16, "Expected 16 tiles");
         Log.log.logLeavingMethod("LoadTerrain");
      }
   }
}
