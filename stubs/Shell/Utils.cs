// Stand-in for the client's utility library (Utils.Common, Utils.Mail): enum attribute texts,
// name capitalisation, the logger factory, a lock with a timeout, and the mail-file reader
// (on MimeKit).
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class Format
    {
        /// <summary>The member's [Description] text, or its name when it has none.</summary>
        public static string GetDescription(Enum value)
        {
            DescriptionAttribute attribute = GetAttribute<DescriptionAttribute>(value);
            return attribute != null ? attribute.Description : value.ToString();
        }

        /// <summary>The member's [Category] text, or null when it has none.</summary>
        public static string GetCategory(Enum value)
        {
            return GetAttribute<CategoryAttribute>(value)?.Category;
        }

        /// <summary>The text with its first letter in upper case ("john" gives "John"); null or empty as is.</summary>
        public static string CapFirstLetter(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        private static T GetAttribute<T>(Enum value) where T : Attribute
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<T>(false);
        }
    }

    /// <summary>
    /// Makes loggers from one factory; warnings and errors go to standard error.
    /// </summary>
    public static class AppLogger
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder =>
            builder.SetMinimumLevel(LogLevel.Warning).AddProvider(new StandardErrorLoggerProvider()));

        /// <summary>A logger named after the type (null gives the name "PELDEBEX").</summary>
        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type?.FullName ?? "PELDEBEX");
        }

        private sealed class StandardErrorLoggerProvider : ILoggerProvider
        {
            public ILogger CreateLogger(string categoryName)
            {
                return new StandardErrorLogger(categoryName);
            }

            public void Dispose()
            {
            }
        }

        private sealed class StandardErrorLogger : ILogger
        {
            private readonly string category;

            public StandardErrorLogger(string category)
            {
                this.category = category;
            }

            public IDisposable BeginScope<TState>(TState state)
            {
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel >= LogLevel.Warning && logLevel != LogLevel.None;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;
                string message = formatter(state, exception);
                if (exception != null)
                    message += Environment.NewLine + exception;
                Console.Error.WriteLine("[{0}] {1}: {2}", logLevel, category, message);
            }
        }
    }

    /// <summary>
    /// Monitor lock with a timeout: using (TimedLock.Lock(obj)) { ... }.
    /// </summary>
    public static class TimedLock
    {
        public static IDisposable Lock(object target)
        {
            return Lock(target, TimeSpan.FromSeconds(10));
        }

        /// <summary>Takes the lock or throws TimeoutException when it is not free within the timeout.</summary>
        public static IDisposable Lock(object target, TimeSpan timeout)
        {
            if (!Monitor.TryEnter(target, timeout))
                throw new TimeoutException("The lock was not free within " + timeout + ".");
            return new Releaser(target);
        }

        private sealed class Releaser : IDisposable
        {
            private object target;

            public Releaser(object target)
            {
                this.target = target;
            }

            public void Dispose()
            {
                object held = Interlocked.Exchange(ref target, null);
                if (held != null)
                    Monitor.Exit(held);
            }
        }
    }
}

namespace PELDEBEX.Utils.Mail
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using MimeKit;
    using MimeKit.Text;

    /// <summary>
    /// A mail read from a MIME file. The file is read completely by the constructor, so it may be
    /// deleted afterwards.
    /// </summary>
    public class MailMessage : IDisposable
    {
        private static readonly HashSet<string> LineTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "br", "p", "div", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "table", "ul", "ol", "blockquote", "pre", "hr"
        };
        private static readonly HashSet<string> HiddenTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "head", "style", "script", "title" };
        private MimeMessage message;

        public MailMessage(string path)
        {
            message = MimeMessage.Load(path);
            BodyPlainText = message.TextBody;
            BodyHtml = message.HtmlBody;
        }

        /// <summary>The text/plain body; null when the mail has none.</summary>
        public string BodyPlainText { get; set; }

        /// <summary>The text/html body; null when the mail has none.</summary>
        public string BodyHtml { get; }

        /// <summary>Sets BodyPlainText to the text of the HTML body (empty when there is none).</summary>
        public void MakePlainBodyFromHtmlBody()
        {
            BodyPlainText = string.IsNullOrEmpty(BodyHtml) ? string.Empty : HtmlToPlainText(BodyHtml);
        }

        /// <summary>
        /// The text of an HTML document: tags dropped (block tags end a line), entities decoded,
        /// white space collapsed, head, style and script left out.
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            StringBuilder text = new StringBuilder();
            int hidden = 0;
            HtmlTokenizer tokenizer = new HtmlTokenizer(new StringReader(html));
            while (tokenizer.ReadNextToken(out HtmlToken token))
            {
                if (token is HtmlTagToken tag)
                {
                    if (HiddenTags.Contains(tag.Name))
                        hidden = Math.Max(0, hidden + (tag.IsEndTag ? -1 : tag.IsEmptyElement ? 0 : 1));
                    else if (LineTags.Contains(tag.Name))
                        text.Append('\n');
                }
                else if (hidden == 0 && (token.Kind == HtmlTokenKind.Data || token.Kind == HtmlTokenKind.CData))
                {
                    text.Append(Regex.Replace(((HtmlDataToken)token).Data, @"\s+", " "));
                }
            }

            IEnumerable<string> lines = text.ToString().Split('\n').Select(line => line.Trim());
            return Regex.Replace(string.Join(Environment.NewLine, lines), "(" + Environment.NewLine + "){3,}", Environment.NewLine + Environment.NewLine).Trim();
        }

        public void Dispose()
        {
            message?.Dispose();
            message = null;
        }
    }
}
