using SolviDor.Logging;
using RenvoDex;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace RenvoDex
{
    internal static class Program
    {
        /// <summary>
        /// Assigned on the UI thread in AfterSetup, so work can be posted to the Avalonia thread.
        /// It stays null until uiReady is set.
        /// </summary>
        public static SynchronizationContext UISyncContext;
        /// <summary>
        /// Gate between Main and the UI thread, so the server never starts before Avalonia setup
        /// has run.
        /// </summary>
        static ManualResetEventSlim uiReady = new ManualResetEventSlim(false);
        const string MutexName = @"Global\RenvoDexMutex";
        const string EventName = @"Global\RenvoDexShutdownEvent";
        static System.Threading.Mutex mutex;
        static System.Threading.EventWaitHandle shutdownEvent;
        /// <summary>
        /// Shared by ShutdownListener and startServer. Cancelling it ends registrationThread's loop
        /// and its delay.
        /// </summary>
        static CancellationTokenSource cts = new CancellationTokenSource();
        static System.Threading.Tasks.Task regThread = null;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Appending Base64 of the user name gives each user name its own shutdown event. A new
            // instance therefore stops only an earlier one started under the same name. The Global
            // prefix makes the name visible across sessions.
            string sessionEventName = EventName + Convert.ToBase64String(Encoding.ASCII.GetBytes(Environment.UserName));
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Must run before this process creates the event. Otherwise it would open and set
                // its own auto-reset event, and its listener would wake at once.
                stopExisting(sessionEventName);
                // Auto-reset: one Set releases a single waiter, and the event then returns to
                // unsignalled.
                shutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, sessionEventName, out _);
                Thread shutdownListenerThread = new Thread(ShutdownListener);
                shutdownListenerThread.IsBackground = true;
                shutdownListenerThread.Start();
            }

            // Start a background STA thread running Avalonia
            Thread uiThread = new Thread(() =>
            {
                // Run the dispatcher (Shutdown of the lifetime should stop it); no main window
                AppBuilder.Configure<App>().UsePlatformDetect().AfterSetup(_ =>
                {
                    // Save the sync context for UI marshaling
                    UISyncContext = SynchronizationContext.Current;
                    // Set inside AfterSetup, before the lifetime starts its loop.
                    // StartWithClassicDesktopLifetime then blocks this thread until Shutdown is
                    // called explicitly.
                    uiReady.Set();
                }).StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnExplicitShutdown);

                // When the message loop exits, release the mutex and exit the program
                Program.mutex?.ReleaseMutex();
            });

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                uiThread.SetApartmentState(ApartmentState.STA);
            // Foreground thread, so the process stays alive after Main returns until the Avalonia
            // loop ends.
            uiThread.IsBackground = false;
            uiThread.Start();

            // Wait for the UI to spin up
            uiReady.Wait();
            // Reached only after uiReady is set, so UISyncContext is assigned before any
            // controller can run. startServer returns at once because its work runs on the thread
            // pool.
            startServer();
        }

        /// <summary>
        /// If an event with this name exists, an earlier instance holds it. Setting it wakes that
        /// instance's ShutdownListener, and the one-second sleep gives it time to unregister and
        /// close. When no such event exists, OpenExisting throws and the empty catch treats that as
        /// no instance running.
        /// </summary>
        private static void stopExisting(string eventName)
        {
            try
            {
                using (var evt = EventWaitHandle.OpenExisting(eventName))
                {
                    evt.Set();
                    Thread.Sleep(1000);
                }
            }
            catch { }
        }


        /// <summary>
        /// Startup variant built on one machine-wide named mutex instead of a per-user event. If
        /// the mutex already exists, it sets the shared event and waits for the other process to
        /// exit. It then creates its own listener and UI thread and ends with startServerWithMutex.
        /// </summary>
        private static void MainWithMutex()
        {
            var sessionId = Process.GetCurrentProcess().SessionId;

            // Create or open a named mutex. If it already exists, another instance is running.
            mutex = new System.Threading.Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                // Signal other instance to shutdown
                try
                {
                    using (var evt = System.Threading.EventWaitHandle.OpenExisting(EventName))
                        evt.Set();
                }
                catch (WaitHandleCannotBeOpenedException ex)
                {
                    MetaLogging.Instance().LogError("Failed to shutdown BKU process running in other session");
                }
                // Wait for the old instance to exit (with timeout)
                WaitForOldInstanceToExit();
            }

            // Create or open a named event. This event is used to signal a shutdown.
            shutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName, out _);
            var shutdownListenerThread = new Thread(ShutdownListener);
            shutdownListenerThread.IsBackground = true;
            shutdownListenerThread.Start();
            // Start a background STA thread running Avalonia
            Thread uiThread = new Thread(() =>
            {
                
                // Run the dispatcher (Shutdown of the lifetime should stop it); no main window
                AppBuilder.Configure<App>().UsePlatformDetect().AfterSetup(_ =>
                {
                    // Save the sync context for UI marshaling
                    UISyncContext = SynchronizationContext.Current;
                    uiReady.Set();
                }).StartWithClassicDesktopLifetime(Array.Empty<string>(), ShutdownMode.OnExplicitShutdown);

                // When the message loop exits, release the mutex and exit the program
                Program.mutex.ReleaseMutex();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = false;
            uiThread.Start();

            // Wait for the UI to spin up
            uiReady.Wait();

            startServerWithMutex();
        }

        /// <summary>
        /// Polls every 200 ms for any other process with this executable's process name. It returns
        /// as soon as none is left. Otherwise it ends the whole process with exit code 1 after 30
        /// seconds, so the caller never goes on while another copy is still found.
        /// </summary>
        private static void WaitForOldInstanceToExit()
        {
            var currentProcess = Process.GetCurrentProcess();
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < 30000)
            {
                // Find other instance
                var others = Process.GetProcessesByName(currentProcess.ProcessName)
                                    .Where(p => p.Id != currentProcess.Id);
                if (!others.Any())
                    return; // exited cleanly

                Thread.Sleep(200);
            }

            MetaLogging.Instance().LogError("BKU process from other session failed to stop within 30 seconds. Exiting.");
            Environment.Exit(1);
        }

        /// <summary>
        /// async void running on its own thread. WaitOne blocks that thread until another instance
        /// sets the event. The method then cancels the shared token, unregisters with the local
        /// service and posts Shutdown to the dispatcher. Ending the Avalonia loop lets the only
        /// foreground thread finish.
        /// </summary>
        private static async void ShutdownListener()
        {
            shutdownEvent.WaitOne(); // blocks until event is signaled
            // Cancelling before unregistering keeps the 15-second loop from starting a new
            // registration after the port is removed.
            cts.Cancel();

            await unregisterPort();
            Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        }
        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port, which is read and then
        /// released. The port is known to be free only at that moment, because the caller binds it
        /// again later.
        /// </summary>
        public static int FreeTcpPort()
        {
            // Bind to port 0 so the OS picks a free port
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the whole web host in a thread-pool task whose result is discarded. Exceptions are
        /// therefore caught inside, and every path ends in Environment.Exit.
        /// </summary>
        private static void startServer()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var builder = WebApplication.CreateBuilder();

                    builder.Services.AddControllers();
                    builder.Services.AddEndpointsApiExplorer();
                    int port = FreeTcpPort();

                    string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // C:\ProgramData
                    // The certificate file is expected under the machine-wide application data
                    // folder, not the user's.
                    string PfxPath = System.IO.Path.Combine(programDataPath, "SolviDor GmbH", "SydeRaService", "certs", "localhost.pfx");

                    builder.WebHost.UseKestrel()
                          .ConfigureKestrel((context, serverOptions) =>
                          {
                              // Listens only on the loopback address, using HTTPS with the
                              // certificate loaded from PfxPath.
                              serverOptions.Listen(IPAddress.Loopback, port, listenOptions =>
                              {
                                  listenOptions.UseHttps(PfxPath, "");
                              });
                          });

                    builder.Services.AddCors(options =>
                    {
                        options.AddPolicy("AllowLocalhost", policy =>
                        {
                            policy.WithOrigins("*")
                                  .AllowAnyMethod()
                                  .AllowAnyHeader();
                        });
                    });

                    var app = builder.Build();
                    // Middleware runs in registration order: CORS handling comes before
                    // redirection, authorization and the controller endpoints.
                    app.UseCors("AllowLocalhost");
                    app.UseHttpsRedirection();
                    app.UseAuthorization();
                    app.MapControllers();

                    // Called after the app is built and before the first registration, so the
                    // registration results below are logged once file logging is set up.
                    InitLogging();

                    // The first registration must succeed before the host starts. If the service
                    // rejects the request or cannot be reached, the host never runs and the
                    // process exits.
                    if (await registerPort(port))
                    {
                        MetaLogging.Instance().LogMessage($"Listening on port: {port}");
                        // Kept in the static field, so it shares cts with ShutdownListener.
                        regThread = registrationThread(port, cts.Token);
                        // app.Run blocks this task until the host stops. The token is then
                        // cancelled and the loop awaited. If the loop is inside its Task.Delay at
                        // that moment, the TaskCanceledException reaches the catch below.
                        app.Run();
                        cts.Cancel();
                        await regThread;
                    }
                    else
                    {
                        MetaLogging.Instance().LogError("Unable to register port");
                    }
                }
                catch (Exception ex)
                {
                   MetaLogging.Instance().LogError("Exception in main loop", ex);
                }
                // Reached after success, after a failed registration and after exceptions, with
                // exit code 0 in each case.
                Environment.Exit(0);
            });
        }
        private static void startServerWithMutex()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var builder = WebApplication.CreateBuilder();

                    builder.Services.AddControllers();
                    builder.Services.AddEndpointsApiExplorer();
                    int port = FreeTcpPort();

                    builder.WebHost.UseUrls($"https://127.0.0.1:{port}");

                    builder.Services.AddCors(options =>
                    {
                        options.AddPolicy("AllowLocalhost", policy =>
                        {
                            policy.WithOrigins("*")
                                  .AllowAnyMethod()
                                  .AllowAnyHeader();
                        });
                    });

                    var app = builder.Build();
                    app.UseCors("AllowLocalhost");
                    app.UseHttpsRedirection();
                    app.UseAuthorization();
                    app.MapControllers();

                    InitLogging();

                    if (await registerPort(port))
                    {
                        MetaLogging.Instance().LogMessage($"Listening on port: {port}");
                        // This local source shadows the static cts, so ShutdownListener cannot
                        // cancel this loop. Only the end of app.Run does.
                        CancellationTokenSource cts = new CancellationTokenSource();
                        var regThread = registrationThread(port, cts.Token);
                        app.Run();
                        cts.Cancel();
                        await regThread;
                    }
                    else
                    {
                        MetaLogging.Instance().LogError("Unable to register port");
                    }
                }
                catch (Exception ex)
                {
                    MetaLogging.Instance().LogError("Exception in main loop", ex);
                }
                Environment.Exit(0);
            });
        }

        /// <summary>
        /// Re-registers the port every 15 seconds while the token is not cancelled. registerPort
        /// catches its own exceptions and returns false, so a failure takes the else branch, which
        /// logs and ends the process. Cancellation during Task.Delay throws out of the method
        /// before the final log line.
        /// </summary>
        public static async System.Threading.Tasks.Task registrationThread(int httpsPort, CancellationToken token)
        {
            int registerIntervalSeconds = 15;
            while (!token.IsCancellationRequested)
            {
                bool success = false;
                try
                {
                    success = await registerPort(httpsPort);
                }
                catch(TaskCanceledException exc)
                {
                    break;
                }
                catch (Exception exc)
                {

                }
                // On success the delay takes the token, so cancelling ends the wait at once
                // instead of after up to 15 seconds.
                if (success)
                {
                    // Wait or exit if cancellation was requested
                    await Task.Delay(TimeSpan.FromSeconds(registerIntervalSeconds), token);
                }
                else
                {
                    MetaLogging.Instance().LogError($"Error registering to service on port: {httpsPort}");
                    // Ends the whole process, including the web host and the UI, when any
                    // re-registration fails.
                    Environment.Exit(0);
                    break;
                }
            }
            MetaLogging.Instance().LogMessage($"Stopped registration thread: {httpsPort}");
        }

        /// <summary>
        /// Sends a GET to /terminalserver/reg/0/{port} on the local service and returns true only
        /// for a success status. The handler routes through a WebProxy at the same address with
        /// BypassProxyOnLocal, and a new HttpClient is built on every call. Network, TLS and status
        /// errors are caught, logged with the port and returned as false.
        /// </summary>
        public static async Task<bool> registerPort(int httpsPort)
        {
            try
            {
                // Create a custom HttpClientHandler
                string proxyAddress = @"https://127.0.0.1:13832";
                var handler = new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = new WebProxy
                    {
                        Address = new Uri(proxyAddress),
                        BypassProxyOnLocal = true
                    },

                    ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        // Accept the certificate regardless of errors (BAD)
                        return true;
                    }


                };

                // Create HttpClient with the handler
                var httpClient = new HttpClient(handler);
                using var response = await httpClient.GetAsync($"{proxyAddress}/terminalserver/reg/0/{httpsPort}");
                // Throws for any non-success status, which the catch below turns into false.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception exc)
            {
                MetaLogging.Instance().LogError($"Exception registering to service on port: {httpsPort}", exc);
            }
            return false;
        }


        /// <summary>
        /// Sends a GET to /terminalserver/unreg/ without a port. Unlike registerPort, it does not
        /// check the status code, so any completed response returns true and only exceptions give
        /// false.
        /// </summary>
        public static async Task<bool> unregisterPort()
        {
            try
            {
                // Create a custom HttpClientHandler
                string proxyAddress = @"https://127.0.0.1:13832";
                var handler = new HttpClientHandler
                {
                    UseProxy = true,
                    Proxy = new WebProxy
                    {
                        Address = new Uri(proxyAddress),
                        BypassProxyOnLocal = true
                    },

                    ServerCertificateCustomValidationCallback = (HttpRequestMessage sender, X509Certificate2 cert, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        // Accept the certificate regardless of errors (BAD)
                        return true;
                    }


                };

                // Create HttpClient with the handler
                var httpClient = new HttpClient(handler);
                using var response = await httpClient.GetAsync(proxyAddress + "/terminalserver/unreg/");
                return true;
            }
            catch (Exception exc)
            {
                MetaLogging.Instance().LogError("Exception unregistering service", exc);
            }
            return false;
        }

        /// <summary>
        /// Logs go to a folder under the user's roaming application data. Old .log files are
        /// removed first, then file logging starts at DEBUG level with the base name RenvoDex.
        /// </summary>
        private static void InitLogging()
        {
            string aDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string loggingDir = System.IO.Path.Combine(aDataDir, "SolviDor GmbH", "BKU Interface", "log");
            string logLevel = "DEBUG";
            string logFilename = "RenvoDex";
            DeleteOldFiles(loggingDir, 7);
            SolviDor.Logging.MetaLogging.Instance().InitFileLogging(logLevel, logFilename, loggingDir, false);
            SolviDor.Logging.MetaLogging.Instance().LogMessage("MetaLogging started");
        }

        /// <summary>
        /// Deletes *.log files in this directory only, not its subdirectories, whose last write
        /// time is more than the given days before now. Negative days or a missing directory do
        /// nothing. With days 7, a file written 8 days ago is deleted and one written 6 days ago is
        /// kept. A failing file does not stop the loop, and only the last error message is logged,
        /// once.
        /// </summary>
        public static void DeleteOldFiles(string directoryPath, int days)
        {
            if (days < 0)
            {
                return;
            }
            // Check if the directory exists
            if (!System.IO.Directory.Exists(directoryPath))
            {
                return;
            }

            // Get all files in the directory
            var files = System.IO.Directory.GetFiles(directoryPath, "*.log");

            // Calculate the date threshold
            var thresholdDate = DateTime.Now.AddDays(-days);

            bool error = false;
            string errmsg = "";
            // Iterate through the files
            foreach (var file in files)
            {
                try
                {
                    // Get the last write time of the file
                    var lastWriteTime = System.IO.File.GetLastWriteTime(file);

                    // Check if the file is older than the threshold
                    if (lastWriteTime < thresholdDate)
                    {
                        // Delete the file
                        System.IO.File.Delete(file);
                    }
                }
                catch (Exception ex)
                {
                    error = true;
                    errmsg = ex.Message;
                }
            }
            if(error)
            {
                MetaLogging.Instance().LogError("Error deleting old file from directory path " + directoryPath + ": " + errmsg);
            }
        }

    }
}
