using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BraraTra.Tests
{
    // Posts as WinForms does, but keeps what a posted callback throws. Mono's BeginInvoke drops
    // it, where .NET raises it on the UI thread: an async void handler that fails ends the program
    class CrashRecordingContext : SynchronizationContext
    {
        public static readonly ConcurrentQueue<Exception> thrown = new ConcurrentQueue<Exception>();
        readonly SynchronizationContext ui;

        public CrashRecordingContext(SynchronizationContext ui)
        {
            this.ui = ui;
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            // The callback runs inside a catch, so a throwing posted callback is queued here
            // instead of being lost, and the message loop keeps running.
            ui.Post(s => { try { callback(s); } catch (Exception e) { thrown.Enqueue(e); } }, state);
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            // Send is not wrapped: what its callback throws reaches the caller directly.
            ui.Send(callback, state);
        }

        public override SynchronizationContext CreateCopy()
        {
            // Copies must record too, or work resumed through a copy would drop its exceptions
            // again.
            return new CrashRecordingContext(ui);
        }
    }

    // Every test body runs on one UI thread with a WinForms message loop, as the program does; a
    // handler that fails meanwhile fails the test
    static class UI
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static readonly Thread thread = StartThread();

        static Thread StartThread()
        {
            Thread t = new Thread(() =>
            {
                // With AutoInstall on, creating the first control would replace the recording
                // context with a plain WinForms one.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                // The WinForms context is created on this thread, so everything posted to it runs
                // here.
                SynchronizationContext.SetSynchronizationContext(new CrashRecordingContext(new WindowsFormsSynchronizationContext()));
                while (true)
                {
                    // The 10 ms timeout lets DoEvents run even while no test body is queued, so
                    // timers and posted callbacks keep firing.
                    if (work.TryTake(out Action next, 10))
                        next();
                    Application.DoEvents();
                }
            });
            t.IsBackground = true;
            // WinForms needs a single-threaded apartment, and it can only be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // Setup runs before every body. The finally sets done even when the body throws,
                // so the Wait below cannot hang.
                work.Add(() => { try { App.Setup(); body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            // Only one queued handler failure is reported per run. When the body itself failed,
            // queued failures stay and fail a later Run.
            if (error == null && CrashRecordingContext.thrown.TryDequeue(out error))
                throw new Exception("A handler failed on the UI thread", error);
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Must be called on the UI thread, since it pumps that thread's messages. The condition is
        /// checked before the first wait; after timeout_ms (20 s by default) it throws.
        /// </summary>
        public static void Pump(Func<bool> until, int timeout_ms = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.ElapsedMilliseconds > timeout_ms)
                    throw new TimeoutException("Condition not reached");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Idle(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Pumps instead of blocking on Result, because continuations posted back to this thread
        /// would otherwise never run. A faulted task throws AggregateException.
        /// </summary>
        public static T Wait<T>(Task<T> task)
        {
            Pump(() => task.IsCompleted);
            return task.Result;
        }

        public static T Field<T>(object target, string name)
        {
            // Passing a Type reaches static members, which are read with a null target. An unknown
            // name throws NullReferenceException.
            Type type = target as Type ?? target.GetType();
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(target is Type ? null : target);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).Invoke(target is Type ? null : target, args);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants. No match throws IndexOutOfRangeException.
            return (T)parent.Controls.Find(name, true)[0];
        }
    }

    // The program's shared state: the data file, a form_syncer and no reachable server
    static class App
    {
        public const string no_server = "http://127.0.0.1:9";
        static bool ready = false;

        public static void Setup()
        {
            Environment.SetEnvironmentVariable(Dep_Server_APIs.server_setting, no_server);
            Dep_Browser_Listener.initiate_shutdown = false;
            // Later calls only reset the server address and shutdown flag. The data file and
            // form_syncer are made once per process.
            if (ready)
                return;

            Dep_Config.StartConnection();
            Program.active_form_sync = new form_syncer();
            // Start-up signs in to the offline account asynchronously, so this waits until it has
            // done so.
            UI.Pump(() => Dep_Config.currentuser == "!local");
            ready = true;
        }

        public static SQLiteConnection Connection()
        {
            return UI.Field<SQLiteConnection>(typeof(Dep_Config), "conn");
        }

        public static long Count(string sql)
        {
            using (SQLiteCommand s = new SQLiteCommand(sql, Connection()))
                return (long)s.ExecuteScalar();
        }

        // Signs in as the given user with fresh tables
        public static void Reset(string user = "!local", int sync = 4)
        {
            // The tables are emptied before UserLogin, so the login sees no earlier user, device
            // or sample.
            foreach (string table in new[] { "sample", "user", "device" })
                using (SQLiteCommand s = new SQLiteCommand("DELETE FROM " + table, Connection()))
                    s.ExecuteNonQuery();

            Dep_Config.currentuser = user;
            Dep_Config.servertoken = user;
            Dep_Config.clienttoken = user;
            Dep_Config.sync_enabled = sync;
            Dep_Config.UserLogin();
        }

        static int minute = 0;

        // Saves a reading the way form_device does after a measurement, each a minute after the last
        public static bool SaveReading(string device_id, string series, string sample, string reading = "2500")
        {
            Dep_Device device = new Dep_Device();
            device.device_id = device_id;
            device.output_buffer["Reading"] = reading;
            device.output_buffer["Standard Deviation"] = "12.5 (0.5%)";
            // The minute counter is shared by all tests and wraps at 60. The 61st reading gets
            // 10:00:00 again, the same as the first.
            device.output_buffer["Timestamp"] = "2026-12-13 10:" + (minute++ % 60).ToString("00") + ":00";
            device.output_buffer["exp_conditions"] = "{\"Sample Volume (in μL) _canEdit\":\"3\",\"Buffer Volume (in μL) _canEdit\":\"7\",\"Dilution Factor\":\"3.33\"}";
            device.output_buffer["exp_misc"] = "";
            return UI.Wait(Dep_Config.UpdateSampleEntry(device, new Dictionary<string, string>() { { "series", series }, { "sample", sample } }));
        }

        // Opens another data file in place of the current one, as another HOME would
        public static void UseDataFile(string path)
        {
            // The open connection is closed before the private path changes, and then reopened at
            // the new path.
            Dep_Config.EndConnection();
            typeof(Dep_Config).GetField("config_file_path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, path);
            Dep_Config.StartConnection();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. It is released before returning, so another
            // process may take it in between.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    // A faulty or slow device cloud: every call is answered after a delay with the body that
    // reply gives for its path
    class ScriptedServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public ScriptedServer(Func<string, string> reply, int delay_ms = 0)
        {
            int port = App.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Closing the listener makes GetContextAsync throw, which ends this loop.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Each request is answered on its own task, so one delayed reply does not hold
                    // up accepting the next call.
                    Task answer = Task.Run(async () =>
                    {
                        await Task.Delay(delay_ms);
                        byte[] body = System.Text.Encoding.UTF8.GetBytes(reply(context.Request.Url.AbsolutePath));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    });
                }
            });
            Environment.SetEnvironmentVariable(Dep_Server_APIs.server_setting, "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            listener.Close();
            // Restores the unreachable address for the tests that follow.
            Environment.SetEnvironmentVariable(Dep_Server_APIs.server_setting, App.no_server);
        }
    }

    // The device cloud replacement from stubs/, started on a free loopback port
    class CloudServer : IDisposable
    {
        public const string email = "ada@example.com";
        public const string password = "fluor-ada-1";
        Process process;
        public readonly int port = App.FreePort();

        public CloudServer(string min_version = "1.0.0")
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "BraraTra.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));

            string accounts = Path.GetTempFileName();
            File.WriteAllText(accounts, "[{\"email\":\"" + email + "\",\"password\":\"" + password + "\",\"first\":\"Ada\",\"last\":\"Lovelace\"}]");

            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(root, "stubs/DeviceCloud/bin/Debug/net10.0/DeviceCloud.dll") + " --port " + port + " --accounts " + accounts + " --min-version " + min_version);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // Blocks until the server prints its ready line, so the first call cannot arrive
            // before it listens.
            while (!process.StandardOutput.ReadLine().StartsWith("Device cloud listening")) { }
            Environment.SetEnvironmentVariable(Dep_Server_APIs.server_setting, "http://127.0.0.1:" + port);
        }

        // Signs in through the server as form_sign_in does, leaving the tokens in Dep_Config
        public void SignIn()
        {
            App.Reset(email, 1);
            Dep_Config.currentuser = email;
            string reply = UI.Wait(Dep_Server_APIs.CallAPI("https://devices.vendor.example/api/authenticate-user", new Dictionary<string, string>() { { "u", email }, { "p", Dep_AES_Encrypt.EncryptStringAES(password) } }, 0));
            var tokens = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(reply);
            Dep_Config.servertoken = tokens["r_stoken"];
            Dep_Config.clienttoken = tokens["r_ctoken"];
            Dep_Config.UserLogin();
        }

        public void Dispose()
        {
            // Waiting for the exit frees the port and the process before the next test starts.
            process.Kill();
            process.WaitForExit();
            Environment.SetEnvironmentVariable(Dep_Server_APIs.server_setting, App.no_server);
        }
    }
}
