// Stands in for the NSpring logging library: its FileLogger, with only the members that
// src/Log.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using NSpring.Logging.EventFormatters;

namespace NSpring.Logging.Loggers
{
   /// <summary>
   /// Writes the events at or above its level to FilePath, holding them until Flush or Close
   /// when buffering. One lock guards the writes, since the kernel logs from several threads.
   /// </summary>
   public class FileLogger {
      private object       m_monitor = new Object();
      private List<string> m_buffer  = new List<string>();
      private FileStream   m_file;

      public string FilePath { get; set; }
      public Level Level { get; set; }
      public PatternEventFormatter EventFormatter { get; set; }
      public bool IsBufferingEnabled { get; set; }
      public bool IsArchivingEnabled { get; set; }
      public long MaximumFileSize { get; set; }
      public string ArchiveDirectoryPath { get; set; }

      /// <summary>
      /// True while the file is open.
      /// </summary>
      public bool IsLoggingEnabled {
         get {
            return m_file != null;
         }
      }

      public void Open()
      {
         lock (m_monitor) {
            m_file = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
         }
      }

      public void Log(Level level, string message)
      {
         if (level.Priority < Level.Priority) {
            return;
         }
         string text = EventFormatter.Format(DateTime.Now, level, message);
         lock (m_monitor) {
            m_buffer.Add(text);
            if (!IsBufferingEnabled) {
               Flush();
            }
         }
      }

      /// <summary>
      /// Logs the message when the test fails.
      /// </summary>
      public void Assert(Level level, bool test, string message)
      {
         if (!test) {
            Log(level, message);
         }
      }

      /// <summary>
      /// Logs the failure message when the test fails, else the success message.
      /// </summary>
      public void Assert(Level level, bool test, string failureMessage, string successMessage)
      {
         Log(level, test ? successMessage : failureMessage);
      }

      /// <summary>
      /// Writes the held events. With archiving on, an event that would take the file past
      /// MaximumFileSize first moves the file into ArchiveDirectoryPath.
      /// </summary>
      public void Flush()
      {
         lock (m_monitor) {
            foreach (string text in m_buffer) {
               byte[] bytes = Encoding.UTF8.GetBytes(text);
               if (IsArchivingEnabled && m_file.Length > 0 &&
                   m_file.Length + bytes.Length > MaximumFileSize) {
                  Archive();
               }
               m_file.Write(bytes, 0, bytes.Length);
            }
            m_buffer.Clear();
            m_file.Flush();
         }
      }

      public void Close()
      {
         lock (m_monitor) {
            Flush();
            m_file.Close();
            m_file = null;
         }
      }

      // The file is moved under the first free name such as log.1.txt, so earlier archives
      // stay, and a fresh file is opened at FilePath.
      private void Archive()
      {
         m_file.Close();
         string name = Path.GetFileNameWithoutExtension(FilePath);
         string archive;
         int number = 0;
         do {
            number++;
            archive = Path.Combine(ArchiveDirectoryPath, name + "." + number + Path.GetExtension(FilePath));
         } while (File.Exists(archive));
         File.Move(FilePath, archive);
         Open();
      }
   }
}
