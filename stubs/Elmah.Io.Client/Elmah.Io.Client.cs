// Stand-in for the Elmah.Io.Client error-log client, which the package registry here doesn't serve.
// Instead of sending a message to the elmah.io service, it appends it to a log file named after
// the log id in the temp folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elmah.Io.Client
{
    public enum Severity
    {
        Error
    }

    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CreateMessage
    {
        public DateTime? DateTime { get; set; }
        public string Detail { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public IList<Item> Data { get; set; }
        public string Severity { get; set; }
        public string Source { get; set; }
        public string User { get; set; }
    }

    public static class ExceptionExtensions
    {
        // Exception.Data as key and value items
        public static IList<Item> ToDataList(this Exception exception)
        {
            return exception.Data.Cast<DictionaryEntry>()
                .Select(e => new Item { Key = e.Key.ToString(), Value = e.Value?.ToString() })
                .ToList();
        }
    }

    public interface IElmahioAPI
    {
        MessagesClient Messages { get; }
    }

    public class ElmahioAPI : IElmahioAPI
    {
        public MessagesClient Messages { get; } = new MessagesClient();

        public static IElmahioAPI Create(string apiKey)
        {
            return new ElmahioAPI();
        }
    }

    public class MessagesClient
    {
        // Appends each field of the message that is set
        public void Create(string logId, CreateMessage message)
        {
            using (StreamWriter w = File.AppendText(Path.Combine(Path.GetTempPath(), logId + ".txt")))
            {
                foreach (var property in typeof(CreateMessage).GetProperties())
                {
                    object value = property.GetValue(message);
                    if (value is IList<Item> items)
                        value = string.Join(", ", items.Select(i => i.Key + "=" + i.Value));
                    if (value != null)
                        w.WriteLine(property.Name + ": " + value);
                }
                w.WriteLine();
            }
        }
    }
}
