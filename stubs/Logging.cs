// Stand-in for the Ibex library's logging (xmlpdf.logging), after java.util.logging:
// only the members that ibex calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace xmlpdf.logging {
   public class Level {
      public static readonly Level INFO = new Level(800), WARNING = new Level(900), SEVERE = new Level(1000);
      internal readonly int value;

      Level(int value) {
         this.value = value;
      }
   }

   public class LogRecord {
      readonly string message;

      public LogRecord(string message) {
         this.message = message;
      }

      public string getMessage() {
         return message;
      }
   }

   public abstract class Handler {
      public abstract void publish(LogRecord lr);
      public abstract void close();
   }

   public class FileHandler : Handler {
      readonly string path;

      public FileHandler(string path) {
         this.path = path;
      }

      public override void publish(LogRecord lr) {
         File.AppendAllText(path, lr.getMessage() + Environment.NewLine);
      }

      public override void close() {
      }
   }

   public class Logger {
      static readonly Logger logger = new Logger();
      readonly List<Handler> handlers = new List<Handler>();
      Level level = Level.INFO;

      public static Logger getLogger() {
         return logger;
      }

      public void setLevel(Level level) {
         this.level = level;
      }

      public void addHandler(Handler handler) {
         handlers.Add(handler);
      }

      public void info(string message) {
         log(Level.INFO, message);
      }

      public void severe(string message, Exception e) {
         log(Level.SEVERE, message);
      }

      void log(Level at, string message) {
         if (at.value < level.value) {
            return;
         }
         foreach (Handler handler in handlers) {
            handler.publish(new LogRecord(message));
         }
      }
   }
}
