/*
 * End-to-end tests that run the program as a separate process against a local SMTP server, then
 * check what the server received, the exit code, the console output and the log file. Each test
 * instance owns one TestSmtp server and one temporary directory, and Dispose releases both. Send
 * fills in the server, sender, recipient, subject and body options and appends any extra
 * arguments, so a test states only what differs. Received messages are read from the server's
 * queue in arrival order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BriveTix.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server and port
        /// and sees only its own messages.
        /// </summary>
        readonly TestSmtp _smtp = new TestSmtp();
        readonly string _dir = Directory.CreateTempSubdirectory("brivetix").FullName;

        public void Dispose()
        {
            _smtp.Dispose();
            Directory.Delete(_dir, true);
        }

        string Server => "127.0.0.1:" + _smtp.Port;

        /// <summary>
        /// Trims trailing whitespace and turns CRLF into "\n", so the expected bodies below do not
        /// depend on how the MIME encoder ends lines.
        /// </summary>
        static string Lines(string text) => text.TrimEnd().ReplaceLineEndings("\n");

        (int ExitCode, string Output) Send(string body, params string[] extra) =>
            TestSmtp.Run(new[] { "-server", Server, "-f", "me@example.com", "-t", "you@example.com", "-s", "Hi", "-body", body }.Concat(extra).ToArray());

        [Fact]
        public void PlainMailGoesToEveryRecipient()
        {
            // The upper-case -SERVER means this test passes only if option names are matched
            // regardless of case.
            var (exitCode, _) = TestSmtp.Run("-SERVER", Server, "-f", "me@example.com", "-t", "you@example.com,them@example.com",
                "-s", "Hello there", "-body", "First line|Second \\\"quoted\\\" line");

            Assert.Equal(0, exitCode);
            var message = Assert.Single(_smtp.Messages);
            Assert.Equal("me@example.com", message.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "you@example.com", "them@example.com" }, message.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("Hello there", message.Subject);
            Assert.Equal("text/plain", message.Body.ContentType.MimeType);
            Assert.Equal("First line\nSecond \"quoted\" line", Lines(message.TextBody));
        }

        [Fact]
        public void HtmlBodyTurnsBarsIntoBreaks()
        {
            // With -html the bar becomes "<br>" followed by a line break instead of a bare line
            // break.
            Assert.Equal(0, Send("One|Two", "-html").ExitCode);

            var message = Assert.Single(_smtp.Messages);
            Assert.Equal("text/html", message.Body.ContentType.MimeType);
            Assert.Equal("One<br>\nTwo", Lines(message.HtmlBody));
        }

        [Fact]
        public void SignatureFollowsBodyWhenFileExists()
        {
            string signature = Path.Combine(_dir, "sig.txt");
            File.WriteAllText(signature, "-- Bob");

            Send("Plain", "-signature", signature);
            Send("Html", "-html", "-signature", signature);
            // A signature path that does not exist is ignored rather than failing the run; the
            // third message holds only the body.
            Send("Alone", "-signature", Path.Combine(_dir, "missing.txt"));

            var messages = _smtp.Messages.ToArray();
            Assert.Equal(3, messages.Length);
            Assert.Equal("Plain\n-- Bob", Lines(messages[0].TextBody));
            Assert.Equal("Html<br>\n-- Bob", Lines(messages[1].HtmlBody));
            Assert.Equal("Alone", Lines(messages[2].TextBody));
        }

        [Fact]
        public void AuthenticatesWithUserAndPassword()
        {
            var (exitCode, output) = Send("Body", "-u", TestSmtp.User, "-pwd", TestSmtp.Password);

            Assert.Equal(0, exitCode);
            // A successful authenticated run prints the server's offered mechanisms as an INFO
            // line.
            Assert.Contains("INFO: AuthenticationMechanisms: ", output);
            Assert.Equal((TestSmtp.User, TestSmtp.Password), (_smtp.AuthUser, _smtp.AuthPassword));
            Assert.Single(_smtp.Messages);

            (exitCode, output) = Send("Body", "-u", TestSmtp.User, "-pw", "wrong");

            // A rejected login fails the run with 255, and the message count stays at one from the
            // first send.
            Assert.Equal(255, exitCode);
            Assert.Equal("wrong", _smtp.AuthPassword);
            Assert.Contains("ERROR: ", output);
            Assert.Single(_smtp.Messages);
        }

        [Fact]
        public void LogFileCollectsErrorLinesOverRuns()
        {
            string log = Path.Combine(_dir, "run.log");

            // The first run has no -server, the second an empty recipient between commas; two
            // lines in the file show that each run appends to the log.
            TestSmtp.Run("-f", "me@example.com", "-log", log);
            Send("Body", "-t", "a@example.org,,b@example.org", "-log", log);

            var lines = File.ReadAllLines(log);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" - ERROR: -server not specified", lines[0]);
            Assert.EndsWith(" - ERROR: Failed to parse recipient: ", lines[1]);
            // Each log line starts with a timestamp, taken here as the text before the first " -
            // ".
            Assert.True(DateTime.TryParse(lines[0].Substring(0, lines[0].IndexOf(" - ")), out _));
        }

        [Fact]
        public void MissingOptionNamesTheFirstOneAndPrintsUsage()
        {
            var (exitCode, output) = TestSmtp.Run("-server", Server, "-f", "me@example.com", "-t", "you@example.com");

            Assert.Equal(255, exitCode);
            var lines = output.Split(Environment.NewLine);
            Assert.Equal("ERROR: -s(ubject) not specified", lines[0]);
            Assert.StartsWith("Usage: BriveTix -server ", lines[1]);

            (exitCode, output) = TestSmtp.Run("-server", "127.0.0.1:smtp", "-f", "me@example.com");
            Assert.Equal(255, exitCode);
            Assert.StartsWith("Usage: BriveTix -server ", output);
            Assert.Empty(_smtp.Messages);
        }

        [Fact]
        public void FailedSendEndsWithErrorAndNothingSent()
        {
            var (exitCode, output) = Send("Body", "-t", "a@example.org,,b@example.org");
            Assert.Equal((255, "ERROR: Failed to parse recipient: " + Environment.NewLine), (exitCode, output));

            (exitCode, output) = Send("Body", "-f", "me@");
            Assert.Equal((255, "ERROR: Failed to parse sender: me@" + Environment.NewLine), (exitCode, output));

            (exitCode, output) = Send("Body", "-server", "127.0.0.1:" + TestSmtp.FreePort());
            Assert.Equal(255, exitCode);
            Assert.StartsWith("ERROR: ", output);
            Assert.Empty(_smtp.Messages);
        }
    }
}
