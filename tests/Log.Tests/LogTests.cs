/*
 * xUnit tests of the process-wide Log.log, which all share one logger, so they run one at a time.
 * The FirstUse fixture runs once, before any test, and records what the very first use of Log.log
 * writes under the configured settings. Each test then points Log.log at its own fresh directory.
 * Most tests go through Run, which sets the level, opens the log, logs, closes and returns the
 * file's text. Dispose closes the log and resets the settings that tests change, so no state
 * carries into the next test.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// Log.log is one object per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mironex.TerraVista.Tests
{
   /// <summary>
   /// Leaves a log in the working directory as an earlier run would, then makes the first use of
   /// Log.log, with the settings of App.config, and keeps the file that it wrote.
   /// </summary>
   public class FirstUse {
      public readonly string Text;

      public FirstUse()
      {
         // This must come before Log.log is first touched, so that the test at 353 can check that
         // the first use deletes the old log.
         File.WriteAllText("test-log.txt", "left by an earlier run\n");
         Text = LogFirstEvents();
      }

      // Not inlined, so that Log.log is first touched only after the old log is left.
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static string LogFirstEvents()
      {
         string dir = LogTests.NewDirectory();
         Log.log.FileDirectoryPath = dir;
         Log.log.Open();
         Log.log.logInfo("info");
         Log.log.logWarning("warning");
         // The push indents "inside" by two spaces, which is the text expected at 353.
         Log.log.pushIdentLevel();
         Log.log.logException("inside");
         Log.log.popIdentLevel();
         Log.log.Close();
         return File.ReadAllText(Path.Combine(dir, "test-log.txt"));
      }
   }

   public class LogTests : IClassFixture<FirstUse>, IDisposable {
      private FirstUse m_firstUse;
      /// <summary>
      /// xUnit makes a new instance for each test, so every test gets a new path under the temp
      /// directory.
      /// </summary>
      private string   m_dir = NewDirectory();

      public LogTests(FirstUse firstUse)
      {
         m_firstUse = firstUse;
         Log.log.FileDirectoryPath = m_dir;
      }

      public void Dispose()
      {
         // Restores tab spacing 2 and indentation on, which the expectations in the other tests
         // assume.
         Log.log.Close();
         Log.log.TabSpacing = 2;
         Log.log.IdentFlag = true;
      }

      internal static string NewDirectory()
      {
         return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      }

      // Opens the log at the level, logs, closes, and takes the file that was written.
      private string Run(string level, Action log)
      {
         string path = Path.Combine(m_dir, "test-log.txt");
         Log.log.setLoggerLevel(level);
         Log.log.Open();
         log();
         Log.log.Close();
         string text = File.ReadAllText(path);
         // Deleted because FileLogger opens in Append mode; without this, a second Run in the same
         // test would also read the text of the first.
         File.Delete(path);
         return text;
      }

      [Fact]
      public void FirstUseReadsTheSettingsAndDeletesTheOldLog()
      {
         // LogDoIdent is malformed, so indentation stays on; the other settings still apply.
         Assert.False(File.Exists("test-log.txt"));
         // "info" is missing, so the configured level is above Info.
         Assert.Equal("W|warning\nE|  inside\n", m_firstUse.Text);
      }

      [Fact]
      public void OpenMakesTheDirectoryOrFallsBackToTheWorkingDirectory()
      {
         Assert.Equal("W|there\n", Run("Info", () => Log.log.logWarning("there")));
         Assert.True(Directory.Exists(m_dir));

         // A blank directory falls back to the working directory. Setting m_dir to "" makes Run
         // read the file there.
         Log.log.FileDirectoryPath = "  ";
         m_dir = "";
         Assert.Equal("W|here\n", Run("Info", () => Log.log.logWarning("here")));
      }

      [Fact]
      public void EachLevelMethodWritesOneLineAtItsLevel()
      {
         // At All every level passes, and each call writes exactly one line.
         Assert.Equal("V|v\nC|c\nI|i\nW|w\nE|e\nD|d\n", Run("All", () => {
            Log.log.logVerbose("v");
            Log.log.logConfig("c");
            Log.log.logInfo("i");
            Log.log.logWarning("w");
            Log.log.logException("e");
            Log.log.logDebug("d");
         }));
      }

      [Fact]
      public void TheLevelDropsWhatIsBelowIt()
      {
         Action log = () => {
            Log.log.logEnteringMethod("m");
            Log.log.logDebug("d");
            Log.log.logWarning("w");
            Log.log.logException("e");
            Log.log.assert(true, "failed", "passed");
            Log.log.logLeavingMethod("m");
         };
         Assert.Equal("M|ENTERING METHOD: m\nD|  d\nW|  w\nE|  e\nA|  passed\nM|LEAVING METHOD: m\n",
                      Run("All", log));
         // The level name is accepted with surrounding spaces. At Debug the method lines are
         // dropped, yet the lines between them stay indented.
         Assert.Equal("D|  d\nW|  w\nE|  e\nA|  passed\n", Run(" Debug ", log));
         Assert.Equal("E|  e\nA|  passed\n", Run("Exception", log));
         Assert.Equal("", Run("None", log));
      }

      [Fact]
      public void MethodTracingIndentsWhatIsLoggedBetween()
      {
         Assert.Equal("M|ENTERING METHOD: Load\nW|  inside\nM|LEAVING METHOD: Load\nW|after\n",
                      Run("All", () => {
            Log.log.logEnteringMethod("Load");
            Log.log.logWarning("inside");
            Log.log.logLeavingMethod("Load");
            Log.log.logWarning("after");
         }));
      }

      [Fact]
      public void IndentationFollowsPushPopTabSpacingAndIdentFlag()
      {
         // Expected indents: a at 2, which shows the first pop at depth zero takes nothing away.
         // Then b at 6, c at 4 after the pop, d unindented while IdentFlag is off, and e
         // unindented after the last pop.
         Assert.Equal("I|  a\nI|      b\nI|    c\nI|d\nI|e\n", Run("Info", () => {
            Log.log.popIdentLevel();
            Log.log.pushIdentLevel();
            Log.log.logInfo("a");
            Log.log.TabSpacing = 4;
            Log.log.pushIdentLevel();
            Log.log.logInfo("b");
            Log.log.popIdentLevel();
            Log.log.logInfo("c");
            Log.log.IdentFlag = false;
            Log.log.logInfo("d");
            Log.log.popIdentLevel();
            Log.log.IdentFlag = true;
            Log.log.logInfo("e");
         }));
      }

      [Fact]
      public void AFailedAssertWritesItsMessageAndTheCallersFrames()
      {
         string one = Run("Exception", () => {
            Log.log.assert(true, "not written");
            Log.log.assert(false, "failed");
         });
         string two = Run("Exception", () => {
            Log.log.assert(true, "failed", "passed");
            Log.log.assert(false, "failed", "passed");
         });
         Assert.StartsWith("A|passed\n", two);
         foreach (string text in new string[] { one, two.Substring("A|passed\n".Length) }) {
            string[] lines = text.Split('\n');
            Assert.Equal("A|failed", lines[0]);
            for (int i = 1; i < lines.Length - 1; i++) {
               Assert.Matches("^A\\| {" + 3 * i + "}\\S", lines[i]);
            }
            Assert.Equal("A|         Void AFailedAssertWritesItsMessageAndTheCallersFrames()", lines[3]);
         }
      }

      [Fact]
      public void EventsReachTheFileOnFlushAndClose()
      {
         string path = Path.Combine(m_dir, "test-log.txt");
         Log.log.Open();
         Log.log.logWarning("held");
         // The file is still empty after the warning, because events are held until Flush.
         Assert.Equal("", File.ReadAllText(path));
         Log.log.Flush();
         Assert.Equal("W|held\n", File.ReadAllText(path));
         Log.log.logWarning("closed");
         Log.log.Close();
         Assert.Equal("W|held\nW|closed\n", File.ReadAllText(path));
      }

      [Fact]
      public void AFullFileIsArchivedInTheWorkingDirectoryBesideEarlierArchives()
      {
         // LogMaxFileSize is 1, so the floor of 1,024,000 bytes applies: 1,020 lines of 1,003.
         File.WriteAllText("test-log.1.txt", "earlier archive\n");
         string line = new string('x', 1000);
         string text = Run("Info", () => {
            for (int i = 0; i < 1100; i++) {
               Log.log.logInfo(line);
            }
         });
         // Read and delete before asserting, so a failing assert does not leave files in the
         // working directory.
         string earlier = File.ReadAllText("test-log.1.txt");
         long archived = new FileInfo("test-log.2.txt").Length;
         bool third = File.Exists("test-log.3.txt");
         File.Delete("test-log.1.txt");
         File.Delete("test-log.2.txt");

         Assert.Equal("earlier archive\n", earlier);
         // 1020 lines make 1,023,060 bytes. One more line would reach 1,024,063, past the floor,
         // so the file is archived. It goes to .2 because .1 already exists.
         Assert.Equal(1020 * 1003, archived);
         Assert.False(third);
         // The remaining 1100 - 1020 = 80 lines stay in the fresh file. Each line is 1,003 bytes:
         // a two-character prefix, 1000 x's and a newline.
         Assert.Equal(80 * 1003, text.Length);
      }
   }
}
