/*
 * Test helper that hosts an SMTP server inside the test process and launches the program under
 * test. The constructor starts the server on the port picked when the fields are initialised. Its
 * Store parses each received message into the Messages queue, and its Authenticator records the
 * credentials tried, so tests can inspect both after a run. Dispose cancels the token that stops
 * the server.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace BriveTix.Tests
{
    /// <summary>
    /// A real SMTP server (NuGet SmtpServer) on a free loopback port, offering AUTH PLAIN/LOGIN
    /// without TLS for one user, and a run of the built program as its own process.
    /// </summary>
    sealed class TestSmtp : IDisposable
    {
        public const string User = "alice";
        public const string Password = "s3cret";

        public readonly int Port = FreePort();
        public readonly ConcurrentQueue<MimeMessage> Messages = new ConcurrentQueue<MimeMessage>();
        /// <summary>
        /// Overwritten on every AUTH attempt, so after a run they hold the last credentials sent,
        /// even ones that were rejected.
        /// </summary>
        public string AuthUser, AuthPassword;

        readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public TestSmtp()
        {
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication())
                .Build();
            var services = new ServiceProvider();
            services.Add(new Store(this));
            services.Add(new Authenticator(this));
            // The start task is discarded; the server keeps running in the background until
            // Dispose cancels the token.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(_cts.Token);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system choose an unused port; the listener is
            // stopped at once, freeing it for the caller.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs `dotnet BriveTix.dll args` and returns its exit code and standard output.</summary>
        public static (int ExitCode, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BriveTix.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child process while the parent waits. Standard error is not captured.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        public void Dispose() => _cts.Cancel();

        class Store : MessageStore
        {
            readonly TestSmtp _smtp;
            public Store(TestSmtp smtp) => _smtp = smtp;

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // The raw DATA bytes are parsed into a MimeMessage; returning Ok tells the client
                // the message was accepted.
                _smtp.Messages.Enqueue(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        class Authenticator : UserAuthenticator
        {
            readonly TestSmtp _smtp;
            public Authenticator(TestSmtp smtp) => _smtp = smtp;

            public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
            {
                (_smtp.AuthUser, _smtp.AuthPassword) = (user, password);
                // Only the constant user and password are accepted, and any other pair makes the
                // program's login fail.
                return Task.FromResult(user == User && password == Password);
            }
        }
    }
}
