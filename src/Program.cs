/*
 * Runs a console companion that answers localhost HTTP and WebSocket requests on a fixed port with
 * a JSON report on the machine's displays and running processes. Main prints a banner and calls
 * StartServer, which starts the listener, hands the accept loop to a background task and then
 * blocks. ListenAsync screens each request by its Origin header and answers preflights. Otherwise
 * it either upgrades the request to a WebSocket served by HandleWebSocketAsync or writes a single
 * report. Both paths build their report with PerformEnvironmentCheck, which reads the static
 * process list and session id shared by every connection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZendeDex
{
    class Program
    {
        /// <summary>
        /// The same port feeds both listener prefixes and the console text, so changing it changes
        /// the address the page must connect to.
        /// </summary>
        private static readonly int Port = 18890;
        private static HttpListener listener;
        /// <summary>
        /// Nothing in this class sets this to false, so both the blocking loop and the accept loop
        /// run until the process ends or the listener stops listening.
        /// </summary>
        private static bool isRunning = true;
        // Origin of the exam PWA, from ZendeDex.exe.config; no other web page may read the checks
        private static readonly string PwaOrigin = ConfigurationManager.AppSettings["PwaOrigin"];
        /// <summary>
        /// Built once per run from "WF-" and the first 8 hex digits of a GUID, uppercased (for
        /// example "WF-3F2A9C1B"), so every report from this process carries the same id.
        /// </summary>
        private static string activeSessionId = "WF-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();

        // Known screen recording, remote desktop, and surveillance software process signatures
        private static readonly HashSet<string> BlacklistedProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "obs64", "obs32", "obs", "camtasia", "snagit", "snippingtool", "SnippingTool", "ScreenClippingHost",
            "anydesk", "teamviewer", "UltraViewer", "vlc", "bandicam", "fraps", "discord", "telegram", "zoom",
            "skype", "wireshark", "fiddler", "ShareX", "CamRecorder"
        };

        static void Main(string[] args)
        {
            Console.Title = "TorvoTro Support — Windows Companion v3.4";
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("====================================================================");
            Console.WriteLine("        TORVOTRO SUPPORT — LMS SECURITY & EXAMINATION COMPANION     ");
            Console.WriteLine("====================================================================");
            Console.ResetColor();
            Console.WriteLine(" Product:            TorvoTro LMS");
            Console.WriteLine(" Module:             TorvoTro Support Companion");
            Console.WriteLine(" Executable:         ZendeDex.exe");
            Console.WriteLine($" Session Key:        {activeSessionId}");
            Console.WriteLine("====================================================================");
            Console.WriteLine("\nThis component transparently verifies device & display environment");
            Console.WriteLine("integrity for secure proctored examinations.\n");

            // StartServer does not return while isRunning holds, which keeps Main and the process
            // alive.
            StartServer();
        }

        private static void StartServer()
        {
            try
            {
                listener = new HttpListener();
                // Bind to localhost only
                listener.Prefixes.Add($"http://localhost:{Port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                // If Start throws, for example because the port is taken, the catch below prints
                // the message and waits for Enter.
                listener.Start();

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[ACTIVE] Listening for TorvoTro Proctor on ws://localhost:{Port}/");
                Console.WriteLine("[STATUS] Hardware Verification & Environment Checks Active.");
                Console.ResetColor();
                Console.WriteLine("Keep this window open or minimized during your proctored exam session.\n");

                // The accept loop runs on the thread pool, and the sleep loop below keeps the
                // foreground thread alive for it.
                _ = Task.Run(() => ListenAsync());

                // Blocking main loop keeps application running
                while (isRunning)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[ERROR] Cannot start TorvoTro Support listener on port {Port}: {ex.Message}");
                Console.ResetColor();
                Console.WriteLine("Press Enter to exit...");
                // Waiting for Enter keeps the console open so the error can be read before the
                // process exits.
                Console.ReadLine();
            }
        }

        private static async Task ListenAsync()
        {
            while (listener.IsListening && isRunning)
            {
                HttpListenerContext context = null;
                // A failure on one request aborts only that response and the loop goes on; context
                // stays null if GetContextAsync itself threw.
                try
                {
                    // Requests are accepted one at a time, so WebSocket sessions are handed to
                    // their own task and the loop can return here promptly.
                    context = await listener.GetContextAsync();
                    
                    // Browsers send their page's Origin, also on WebSocket upgrades; refuse any but the PWA's
                    string origin = context.Request.Headers["Origin"];
                    // A request with no Origin header, as from a non-browser client, passes. Only
                    // a present origin that differs from the configured one gets 403.
                    if (origin != null && origin != PwaOrigin)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }

                    // Add CORS headers for the PWA
                    context.Response.Headers.Add("Access-Control-Allow-Origin", PwaOrigin);
                    // The headers are added before the method branch so that both preflight and
                    // real responses carry them.
                    context.Response.Headers.Add("Access-Control-Allow-Headers", "*");
                    context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");

                    // A preflight gets 200 with the CORS headers and no environment check is run.
                    if (context.Request.HttpMethod == "OPTIONS")
                    {
                        context.Response.StatusCode = 200;
                        context.Response.Close();
                        continue;
                    }

                    if (context.Request.IsWebSocketRequest)
                    {
                        var wsContext = await context.AcceptWebSocketAsync(null);
                        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] PWA Exam Session Connected ({activeSessionId}).");
                        // Each socket gets its own task, so concurrent connections each run their
                        // own 1.5 second loop.
                        _ = Task.Run(() => HandleWebSocketAsync(wsContext.WebSocket));
                    }
                    else
                    {
                        // Plain HTTP request for an on-demand check
                        string json = PerformEnvironmentCheck();
                        byte[] buffer = Encoding.UTF8.GetBytes(json);
                        context.Response.ContentType = "application/json";
                        context.Response.ContentLength64 = buffer.Length;
                        await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { context?.Response.Abort(); }
            }
        }

        private static async Task HandleWebSocketAsync(WebSocket socket)
        {
            try
            {
                // The loop ends when the socket leaves the Open state; a failed send throws into
                // the catch instead.
                while (socket.State == WebSocketState.Open)
                {
                    // Every iteration reruns the full check, so each message reflects the
                    // processes and screens at that moment.
                    string payload = PerformEnvironmentCheck();
                    byte[] buffer = Encoding.UTF8.GetBytes(payload);
                    await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                    
                    // Periodic environment scan every 1.5 seconds
                    await Task.Delay(1500);
                }
            }
            catch (Exception)
            {
                // Only the exception path logs; a loop that ends because the socket closed prints
                // nothing.
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Exam session disconnected.");
            }
            finally
            {
                // The socket is disposed on both the normal and the exception path.
                socket.Dispose();
            }
        }

        private static string PerformEnvironmentCheck()
        {
            // Counts every screen Windows Forms reports, so one display gives 1 and no warning.
            int monitorCount = Screen.AllScreens.Length;
            bool multiMonitor = monitorCount > 1;
            
            // Scan running processes for forbidden software
            string detectedForbidden = null;
            Process[] processes = Process.GetProcesses();
            foreach (var proc in processes)
            {
                try
                {
                    // ProcessName has no ".exe" suffix, and the set ignores case, so "OBS64"
                    // matches "obs64". The try is there because reading a process that has exited
                    // can throw.
                    if (BlacklistedProcesses.Contains(proc.ProcessName))
                    {
                        detectedForbidden = proc.ProcessName;
                        // Stopping at the first match means only one name is reported, whichever
                        // comes first in enumeration order.
                        break;
                    }
                }
                catch { }
            }
            // Every process object is disposed, including those skipped after the break.
            foreach (var proc in processes) proc.Dispose();

            string severity = "INFO";
            string state = "PASSED";
            string reason = "Display & system security verified.";

            // A forbidden process takes precedence over extra screens. With 2 monitors and discord
            // running, the result is HIGH/VIOLATION naming discord, while the monitors field still
            // says 2.
            if (detectedForbidden != null)
            {
                severity = "HIGH";
                state = "VIOLATION";
                reason = $"Forbidden screen recording/sharing app detected: '{detectedForbidden}'.";
            }
            else if (multiMonitor)
            {
                severity = "MEDIUM";
                state = "WARNING";
                reason = $"Multiple displays connected ({monitorCount} monitors). Please disconnect secondary screens.";
            }

            // Only WARNING and VIOLATION results reach the console; a passing check is silent.
            if (severity != "INFO")
            {
                Console.ForegroundColor = (severity == "HIGH") ? ConsoleColor.Red : ConsoleColor.Yellow;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{severity}] {reason}");
                Console.ResetColor();
            }

            // The JSON is built by concatenation. Only reason and forbidden_app go through
            // EscapeJson; the other values are fixed text, digits or the hex session id. The
            // timestamp is local time with no offset.
            return "{" +
                   "\"component\":\"TorvoTro Support\"," +
                   "\"session_id\":\"" + activeSessionId + "\"," +
                   "\"status\":\"" + state + "\"," +
                   "\"severity\":\"" + severity + "\"," +
                   "\"reason\":\"" + EscapeJson(reason) + "\"," +
                   "\"monitors\":" + monitorCount + "," +
                   "\"forbidden_app\":\"" + EscapeJson(detectedForbidden ?? "") + "\"," +
                   "\"timestamp\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\"," +
                   "\"version\":\"3.4.0\"" +
                   "}";
        }

        private static string EscapeJson(string s)
        {
            // Null and empty both give "", so forbidden_app is an empty string when nothing was
            // found.
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: a"b\ becomes a\"b\\.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
