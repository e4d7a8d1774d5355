using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Text;

using Newtonsoft.Json;

namespace BraraTra
{
    /// <summary>
    /// Minimal HTTP server on loopback. Commands come as GET query or POST form parameters. Events
    /// go either to one open event stream or to a buffer that long-poll requests drain.
    /// </summary>
    class Dep_Browser_Listener
    {
        private static Thread thread = null;
        private static TcpListener listener = null;

        public static bool initiate_shutdown = false;
        // Used for signalling the end of the application

        // The opened port
        public static int active_port = -1;

        // The verification string sent
        public static string browser_verification_code = Dep_Browser_Listener.GenerateVerificationCode();
        // The last time the verification string was generated
        public static DateTime browser_verification_code_last_gen = DateTime.Now;

        // The direct client object
        public static TcpClient browser_direct_client = null;
        /// <summary>
        /// Only one event stream exists at a time. A new request_listener replaces it, and
        /// request_long_poll clears it.
        /// </summary>
        public static StreamWriter browser_direct_client_stream = null;

        // Event buffer (used for long polling type requests)
        public static StringBuilder browser_buffer = new StringBuilder();

        public static bool StartListener()
        {
            try
            {
                // Takes the first port in 49152-65535 that no listener holds right now. If the
                // port is taken before Start, Start throws and the catch returns false.
                active_port = FindOpenPort();

                if (active_port < 0)
                {
                    Console.WriteLine("No open ports!");
                    return false;
                }

                Console.WriteLine("Starting server on port " + active_port);

                // Localhost only
                listener = new TcpListener(IPAddress.Loopback, active_port);

                listener.Start();

                thread = new Thread(() =>
                {
                    // The shutdown flag is checked only after a connection is accepted, so setting
                    // it takes effect on the next client.
                    do
                    {
                        // Blocked
                        TcpClient client = listener.AcceptTcpClient();

                        Console.WriteLine("Client connected! Processing...");

                        // Each request runs on a pool thread, so a long poll blocked waiting for
                        // events never stops new connections being accepted.
                        ThreadPool.QueueUserWorkItem(_ =>  { OnRequest(client); });
                    }
                    while(!initiate_shutdown);

                    Console.WriteLine("Ending localhost listener...");
                    
                    if (browser_direct_client_stream != null)
                        browser_direct_client_stream.Close();
                    if (browser_direct_client != null)
                        browser_direct_client.Close();

                    // Runs on the listener thread itself, so DisposeListener skips the Join.
                    DisposeListener();
                });

                // The thread waits in AcceptTcpClient until a browser connects, so it must not
                // keep the process alive once the program ends.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Being async void, nothing reaches a caller. Every exception must end in one of the catch
        /// blocks below, each of which closes the client.
        /// </summary>
        private static async void OnRequest(TcpClient client)
        {
            try
            {
                string rawHTTPRequest = null;
                // This initial request can be a max of 256 bytes, make sure to resize properly
                byte[] readBuffer = new byte[256];

                NetworkStream stream = client.GetStream();

                int r;
                // -1 means no Content-Length seen yet. reads_left of -1 means the header end has
                // not been seen yet.
                int theBodyLen = -1;
                int reads_left = -1;

                try
                {
                    while ((r = stream.Read(readBuffer, 0, readBuffer.Length)) != 0)
                    {
                        string chunk = Encoding.ASCII.GetString(readBuffer, 0, r);
                        rawHTTPRequest += chunk;

                        // The read just appended was the last one the body needed.
                        if (reads_left == 0)
                            break;

                        foreach (string line in rawHTTPRequest.Split(new string[] { "\r\n" }, StringSplitOptions.None))
                        {
                            string header_line = line.Trim().ToLower();

                            if (header_line.IndexOf("content-length:") != -1)
                            {
                                // A value TryParse cannot read sets theBodyLen to 0, so the
                                // request is treated as having no body.
                                int.TryParse(header_line.Split(':')[1], out theBodyLen);
                                break;
                            }
                        }

                        // The end of the header is looked for in all that was read, since it may
                        // straddle two reads
                        if (theBodyLen != -1 && rawHTTPRequest.IndexOf("\r\n\r\n") != -1)
                        {
                            // This is the last of the header
                            string[] h = rawHTTPRequest.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
                            string body = string.Join("\r\n\r\n", h.Skip(1));

                            // For Content-Length 600 with 100 body chars read, ceil(500 / 256) = 2
                            // more reads. This is recomputed after every read, so the following
                            // decrement only matters for the read just made.
                            reads_left = (int)Math.Ceiling((theBodyLen - body.Length) / (double)readBuffer.Length);

                            if (reads_left == 0)
                                break;
                        }

                        // Until the header end is seen, this falls below -1 and never reaches 0.
                        --reads_left;

                        // Without Content-Length, the blank line ending the header ends the
                        // request.
                        if (rawHTTPRequest.IndexOf("\r\n\r\n") != -1 && theBodyLen == -1)
                            break;
                    }
                }
                catch (SocketException)
                {
                    // Pass
                    // This just means the browser disconnected
                }
                catch (System.IO.IOException)
                {
                    // Pass
                    // This just means the browser disconnected
                }

                HTTP_Stream_Resolver theRequest = new HTTP_Stream_Resolver(rawHTTPRequest);
                HTTP_Stream_Resolver theResponse = null;

                // A request with no cmd gets an empty 200 reply.
                if (!theRequest.parameters.ContainsKey("cmd"))
                    theResponse = ReplyEmpty(theRequest);
                else if (theRequest.parameters["cmd"] == "request_key")
                {
                    // request_key is the only command accepted without the client token.
                    theResponse = await ReplyValidationID(theRequest);
                }
                else
                {
                    try
                    {
                        // Every other command needs key equal to Dep_Config.clienttoken. A
                        // mismatch falls into the catch below.
                        if(!theRequest.parameters.ContainsKey("key") || theRequest.parameters["key"] != Dep_Config.clienttoken)
                        {
                            throw new Exception("Invalid client key");
                        }

                        switch (theRequest.parameters["cmd"])
                        {
                            case "request_listener":

                                OpenBrowserListener(theRequest, client);

                                // Returns before the reply and Close at the end, so this
                                // connection stays open as the event stream.
                                return;
                                
                            case "request_long_poll":
                            {                            
                                // With isFirst=true the device list is buffered first, so this
                                // poll returns it without waiting.
                                if(theRequest.parameters.ContainsKey("isFirst"))
                                {
                                    if(theRequest.parameters["isFirst"] == "true")
                                    {
                                        // Current requirement is for all devices to be shown first - so say the first request
                                        // Is the requirement for all devices to be sent
                                        
                                        SendAllActiveDevices();
                                    }
                                }

                                theResponse = ReplyEventBuffer(theRequest, client);

                                break;
                            }                                

                            // Web client has requested to perform a read of a device
                            // with the given parameters to save the results to the series and sample
                            case "request_dRead":
                            {
                                // The id must be in both devices_valid and active_device_forms,
                                // and series and sample must be non-empty.
                                if(theRequest.parameters.ContainsKey("id") && Program.active_device_manager.devices_valid.ContainsKey(theRequest.parameters["id"])
                                && theRequest.parameters.ContainsKey("series") && theRequest.parameters["series"].Length > 0
                                && theRequest.parameters.ContainsKey("sample") && theRequest.parameters["sample"].Length > 0
                                && Program.active_device_forms.ContainsKey(theRequest.parameters["id"]))
                                {
                                    Console.WriteLine("Web browser initiated device read of " + theRequest.parameters["id"]);

                                    if(!Program.active_device_forms[theRequest.parameters["id"]].SetSeriesSample("series", theRequest.parameters["series"]))
                                        throw new Exception("Could not modify series name");

                                    if(!Program.active_device_forms[theRequest.parameters["id"]].SetSeriesSample("sample", theRequest.parameters["sample"]))
                                        throw new Exception("Could not modify sample name");

                                    if(theRequest.parameters.ContainsKey("add_param"))
                                    {
                                        try
                                        {
                                            // add_param is a JSON object of strings. svol and bvol
                                            // are set only when both are present. Any failure
                                            // here, including the throws below, is ignored and the
                                            // read still starts.
                                            Dictionary<string, string> add_param = JsonConvert.DeserializeObject<Dictionary<string, string>>(theRequest.parameters["add_param"]);

                                            if(add_param.ContainsKey("svol") && add_param.ContainsKey("bvol"))
                                            {
                                                if(!Program.active_device_forms[theRequest.parameters["id"]].SetSeriesSample("svol", add_param["svol"]))
                                                    throw new Exception("Could not modify sample volume");

                                                if(!Program.active_device_forms[theRequest.parameters["id"]].SetSeriesSample("bvol", add_param["bvol"]))
                                                    throw new Exception("Could not modify buffer volume");
                                            }
                                        }
                                        catch(Exception)
                                        {
                                            // Don't care, just continue
                                        }
                                    }

                                    // Series and sample are set before the read is started.
                                    Program.active_device_manager.devices_valid[theRequest.parameters["id"]].DeviceSwapper_Read();
                                    theResponse = ReplyOK(theRequest);
                                }
                                else
                                {
                                    throw new Exception("Device read failed!");
                                }

                                break;
                            }

                            default:
                                throw new Exception("Unknown command");
                        }
                    }
                    catch(Exception e)
                    {
                        // The key does not match. It is never expected (by a properly 
                        // Functioning client) to end up here, as the request_key
                        // command should be made first and should match. However,
                        // a connection could have failed and then reconnected, which 
                        // could require the verification key again, therefore one can
                        // be freely sent without issue

                        Console.WriteLine(e.ToString());

                        // Every failure, a wrong key included, gets the same empty 200 reply.
                        theResponse = ReplyEmpty(theRequest);
                    }
                }

                // Close on the client below also ends the stream this writer wraps.
                StreamWriter writer = new StreamWriter(stream);

                writer.Write(theResponse.response);
                writer.Flush();

                client.Close();
            }
            catch (System.IO.IOException)
            {
                Console.WriteLine("User disconnected web browser");
                client.Close();
            }
            catch (System.Net.Sockets.SocketException)
            {
                Console.WriteLine("User disconnected web browser");
                client.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                client.Close();
            }
        }

        /// <summary>
        /// Closes any previous event stream before taking over this connection.
        /// </summary>
        private static void OpenBrowserListener(HTTP_Stream_Resolver theRequest, TcpClient client)
        {
            // Will write these when available
            if (browser_direct_client != null)
                browser_direct_client.Close();

            if(browser_direct_client_stream != null)
                browser_direct_client_stream.Close();

            browser_direct_client = client;

            browser_direct_client_stream = new StreamWriter(client.GetStream());
            
            // Merely start the event stream
            // A header is returned to show event stream has started
            browser_direct_client_stream.WriteLine("HTTP/1.1 200 OK"); 
            browser_direct_client_stream.WriteLine("Connection: Keep-Alive");
            browser_direct_client_stream.WriteLine("Content-Type: text/event-stream");
            browser_direct_client_stream.WriteLine("Access-Control-Allow-Origin:https://devices.portal.example");
            browser_direct_client_stream.WriteLine("Access-Control-Expose-Headers:*");
            browser_direct_client_stream.WriteLine("Access-Control-Allow-Credentials:true");
            // The blank line ends the header. With no Content-Length, the body stays open for
            // events.
            browser_direct_client_stream.WriteLine("");

            browser_direct_client_stream.Flush();    

            Console.WriteLine("Event stream started");

            // The first event on a new stream is the full device list.
            SendAllActiveDevices();           
        }

        /// <summary>
        /// Ends any event stream. From now on, events only build up in the buffer until the next
        /// request_listener.
        /// </summary>
        private static HTTP_Stream_Resolver ReplyEventBuffer(HTTP_Stream_Resolver theRequest, TcpClient client)
        {
            // End direct-client event streaming
            if (browser_direct_client != null)
                browser_direct_client.Close();

            if(browser_direct_client_stream != null)
                browser_direct_client_stream.Close();

            browser_direct_client = null;
            browser_direct_client_stream = null;

            HTTP_Stream_Resolver theResponse = new HTTP_Stream_Resolver("");
            theResponse.httpType = theRequest.httpType;
            theResponse.httpCode = "200 OK";
            theResponse.accessControlAllowOrigin = "https://devices.portal.example";
            theResponse.contentType = "text/plain";

            // This handles response of existing events
            while(browser_buffer.Length == 0)
            {
                // Wait for new events if possible
                Thread.Sleep(500);
            }

            string evToSend;
            lock (browser_buffer)
            {
                evToSend = browser_buffer.ToString();
                browser_buffer.Clear();
            }

            theResponse.body = evToSend;
            // BuildResponse requires contentLength to equal body.Length in chars.
            theResponse.contentLength = evToSend.Length;

            theResponse.BuildResponse();

            return theResponse;
        }

        public static bool WriteToClientBrowser(string event_type, Dictionary<string, string> message)
        {
            // Like the parent object, messages will be sent as key => value pairs
            // message is a single event, they must be documented beforehand
            // in the browser javascript
            try
            {
                // Every event is buffered even when a stream is open, so a later long poll also
                // gets it. One event is "event: device" then "data:
                // {\"mode\":\"progress\",\"id\":\"40\"}".
                string buffered = JsonConvert.SerializeObject(message);

                // Events come from device, window and request threads alike
                lock (browser_buffer)
                {
                    browser_buffer.Append("event: " + event_type);
                    browser_buffer.AppendLine();
                    browser_buffer.Append("data: " + buffered);
                    browser_buffer.AppendLine();
                }

                // Taken once, since a long-poll request may close and clear them meanwhile
                TcpClient direct_client = browser_direct_client;
                StreamWriter direct_stream = browser_direct_client_stream;
                // Returns false when no stream is open, but the event is still in the buffer.
                if (direct_client == null || direct_stream == null || !direct_client.Connected)
                    return false;

                direct_stream.WriteLine("event: " + event_type);
                direct_stream.WriteLine("data: " + buffered);

                // Need seperation of events with two new-lines
                direct_stream.WriteLine("");

                Console.WriteLine("Sending to client");

                direct_stream.Flush();
            }
            catch(System.IO.IOException)
            {
               return false;
            }
            catch(ObjectDisposedException)
            {
               return false;
            }

            return true;
        }

        public static bool SendAllActiveDevices()
        {
            Console.WriteLine("Getting devices");

            Dictionary<string, string> toSend = new Dictionary<string, string>();

            List<string> send_all = new List<string>();

            toSend["mode"] = "add";

            // A device that validates meanwhile changes the list from its own thread
            lock (Program.active_device_manager.devices_valid)
            {
                foreach(KeyValuePair<string, Dep_Device> dv in Program.active_device_manager.devices_valid)
                {
                    // Can send more than the ID
                    send_all.Add(dv.Value.device_id);
                }
            }

            // The id list is a JSON array inside a string value. Devices A and B give
            // {"mode":"add","id":"[\"A\",\"B\"]"}.
            toSend["id"] = JsonConvert.SerializeObject(send_all);

            WriteToClientBrowser("device", toSend);

            return true;
        }

        public static bool SendReadProgress(int progress_percent, string results = "")
        {
            Dictionary<string, string> toSend = new Dictionary<string, string>();
            // Can be more than 100, if -1 will be treated as a failed read
            if (progress_percent == 100 && results.Length > 0)
            {
                toSend["mode"] = "progress_complete";
                toSend["id"] = results;
            }
            else
            {
                toSend["mode"] = "progress";
                toSend["id"] = progress_percent.ToString();
            }

            WriteToClientBrowser("device", toSend);

            return true;
        }

        private static HTTP_Stream_Resolver ReplyEmpty(HTTP_Stream_Resolver theRequest)
        {
            HTTP_Stream_Resolver theResponse = new HTTP_Stream_Resolver("");
            theResponse.httpType = theRequest.httpType;
            theResponse.httpCode = "200 OK";
            theResponse.accessControlAllowOrigin = "https://devices.portal.example";
            theResponse.body = "";
            theResponse.contentLength = 0;
            theResponse.contentType = "text/plain";

            theResponse.BuildResponse();
            return theResponse;
        }

        private static HTTP_Stream_Resolver ReplyOK(HTTP_Stream_Resolver theRequest)
        {
            HTTP_Stream_Resolver theResponse = new HTTP_Stream_Resolver("");
            theResponse.httpType = theRequest.httpType;
            theResponse.httpCode = "200 OK";
            theResponse.accessControlAllowOrigin = "https://devices.portal.example";
            theResponse.body = "OK";
            theResponse.contentLength = theResponse.body.Length;
            theResponse.contentType = "text/plain";

            theResponse.BuildResponse();
            return theResponse;
        }

        private static async Task<HTTP_Stream_Resolver> ReplyValidationID(HTTP_Stream_Resolver theRequest)
        {
            Console.WriteLine("Starting key generation");

            HTTP_Stream_Resolver theResponse = new HTTP_Stream_Resolver("");
            theResponse.httpType = theRequest.httpType;
            theResponse.httpCode = "200 OK";
            theResponse.accessControlAllowOrigin = "https://devices.portal.example";
            theResponse.contentType = "text/plain";

            try
            {
                // The request must name the current user
                if (theRequest.parameters.ContainsKey("param") && theRequest.parameters["param"] == Dep_Config.currentuser)
                {
                    // Within 15 s of the last generation, the same code is returned again.
                    if ((DateTime.Now - browser_verification_code_last_gen).TotalSeconds > 15)
                    {
                        // More than 15 seconds reusing the key

                        browser_verification_code_last_gen = DateTime.Now;
                        browser_verification_code = GenerateVerificationCode();
                    }

                    // The code is returned only after remote registration succeeds. A failure
                    // gives an empty body.
                    if (!await Dep_Server_Polling.RegisterVerifyToken())
                        throw new Exception();

                    theResponse.body = browser_verification_code;
                    theResponse.contentLength = browser_verification_code.Length;
                }
                else
                {
                    // Failure
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                theResponse.body = "";
                theResponse.contentLength = 0;
            }

            theResponse.BuildResponse();
            return theResponse;
        }

        /// <summary>
        /// Parses requests and builds responses. Instances made with "" skip parsing, so their
        /// parameters stays null.
        /// </summary>
        private class HTTP_Stream_Resolver
        {
            // Localhost, GET/POST only
            // And will need a 127.0.0.1 binding only, for security

            public string requestType; 
            public string url;

            public string httpCode;

            public string httpType;
            public string origin; 
            public string userAgent; 
            public string contentType;
            public string accessControlAllowOrigin; 
            public string keepAlive; 

            public string body; 

            public int contentLength = -1; 
            public string cacheControl; 
            public string connection; 

            public Dictionary<string, string> parameters;

            public string response;

            public HTTP_Stream_Resolver(string initString = "")
            {
                if (initString.Length > 0)
                {
                    ParseRequest(initString);
                }
            }

            private void ParseRequest(string rawHeader)
            {
                // Format is key:value only
                string[] splitter = rawHeader.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                // Must be atleast 3 words long - GET/POST URL HTTP_TYPE
                if (splitter.Length == 0 || splitter[0].IndexOf("HTTP") == -1 || splitter[0].Split(' ').Length != 3)
                    return;

                string[] splitter_stream = splitter[0].Split(' ');

                // [0]        [1]     [2]
                // REQ_TYPE   URL     TYPE

                int index_req_rec = splitter_stream[0].ToLower().IndexOf("get");
                int index_req_post = splitter_stream[0].ToLower().IndexOf("post");

                // Only the prefix is checked, case-insensitively, so "getx" is taken as GET.
                if ((index_req_rec == -1 && index_req_post == -1) || (index_req_rec != 0 && index_req_post != 0))
                    return;

                if (index_req_rec == 0)
                    requestType = "GET";
                else if (index_req_post == 0)
                    requestType = "POST";

                url = splitter_stream[1];
                httpType = splitter_stream[2];

                // With no blank line there is no body.
                int bodyOffset = splitter.Length;

                // Loop breaks when there is an empty string (2 sequential "\r\n") which means the headers have ended
                for (int i = 1; i < splitter.Length; ++i)
                {
                    if (splitter[i].Length == 0)
                    {
                        bodyOffset = i;
                        break;
                    }

                    string[] secondSplitter = splitter[i].Split(':');

                    if (secondSplitter.Length >= 2)
                    {
                        // If there was more than one colon (':') the split would break the value apart,
                        // as such they are merged back together for such edge cases
                        string key = secondSplitter[0].Trim().ToLower();

                        string val = secondSplitter[1].Trim();

                        for (int j = 2; j < secondSplitter.Length; ++j)
                            val += ":" + secondSplitter[j];

                        switch (key)
                        {
                            case "content-length":
                                // Will need to verify the conent length to make sure it's not corrupted
                                int outVal;

                                // continue moves on to the next header line, so a Content-Length
                                // TryParse cannot read leaves -1.
                                if (!int.TryParse(val, out outVal))
                                    continue;
                                else
                                    contentLength = outVal;

                                break;

                            case "origin":
                                origin = val;
                                break;

                            case "user-agent":
                                userAgent = val;
                                break;

                            case "content-type":
                                contentType = val;
                                break;

                            case "access-control-allow-origin":
                                accessControlAllowOrigin = val;
                                break;

                            case "keep-alive":
                                keepAlive = val;
                                break;

                            case "cache-control":
                                cacheControl = val;
                                break;

                            case "connection":
                                connection = val;
                                break;

                            default:
                                // All other keys are being ignored in this websever
                                break;
                        }
                    }
                }

                // Body lines are joined with no separator. The first line is the empty one that
                // ends the header.
                for (int i = bodyOffset; i < splitter.Length; ++i)
                    body += splitter[i];

                // Likely mistake by the browser
                // Note also, that key value pairs will be seperated with \r\n for key => values, ie concat with &
                body = body.Replace("\r\n", "");

                // URL encoding is used for the parameters
                parameters = new Dictionary<string, string>();

                // Means this stream is still trying to send
                if (contentLength != -1 && contentLength != body.Length)
                    body = string.Empty;

                if (requestType == "POST" && body.Length > 0)
                {
                    // param=<user> (with cmd=request_key, requests a verification key)
                    // key=<token> (required for every other command)
                    // cmd=request_listener (starts the event stream)
                    // cmd=request_long_poll; isFirst=true|false (waits for buffered events)
                    // cmd=request_dRead; id=DEVICE_ID; series=...; sample=...; add_param=... (requests a read of a device)

                    string[] keyValue = body.Trim().Split('&');

                    foreach (string pair in keyValue)
                    {
                        string[] frag = pair.Split('=');

                        // Pairs without exactly one '=' are skipped. A repeated key makes Add
                        // throw, which ends the request without a reply.
                        if (frag.Length == 2)
                        {
                            parameters.Add(Uri.UnescapeDataString(frag[0]), Uri.UnescapeDataString(frag[1]));
                        }
                    }
                }
                else if (requestType == "GET")
                {
                    // param will be present for the session_key request
                    // Will need to be after the '?' in the URL, the URL parameters are key/value pairs split with '&' then '='
                    string[] keyValue = url.Trim().Split('?');

                    // A URL with more than one '?' yields no parameters.
                    if (keyValue.Length == 2)
                    {
                        string[] keyPairs = keyValue[1].Split('&');

                        foreach (string pair in keyPairs)
                        {
                            string[] frag = pair.Split('=');

                            if (frag.Length == 2)
                            {
                                parameters.Add(Uri.UnescapeDataString(frag[0]), Uri.UnescapeDataString(frag[1]));
                            }
                        }
                    }
                }
            }

            public bool BuildResponse()
            {
                // Only require http type (1.0 or 1.1) and code (defined in this class contractually)
                // Everything else is optional for this simple server
                // An empty body is a valid reply of length 0
                if (string.IsNullOrWhiteSpace(httpType) || string.IsNullOrWhiteSpace(httpCode)
                    || contentLength == -1
                    || body == null || contentLength != body.Length)
                    return false;

                StringBuilder sbMsg = new StringBuilder();

                sbMsg.AppendLine(httpType + " " + httpCode);
                // AppendLine ends lines with Environment.NewLine, which is "\r\n" on Windows.
                sbMsg.AppendLine("Content-length: " + contentLength);

                if (!string.IsNullOrWhiteSpace(connection))
                    sbMsg.AppendLine("Connection: " + connection);

                if (!string.IsNullOrWhiteSpace(origin))
                    sbMsg.AppendLine("Origin: " + origin);

                if (!string.IsNullOrWhiteSpace(userAgent))
                    sbMsg.AppendLine("User-Agent: " + userAgent);

                if (!string.IsNullOrWhiteSpace(contentType))
                    sbMsg.AppendLine("Content-Type: " + contentType);

                if (!string.IsNullOrWhiteSpace(accessControlAllowOrigin))
                    sbMsg.AppendLine("Access-Control-Allow-Origin: " + accessControlAllowOrigin);

                if (!string.IsNullOrWhiteSpace(keepAlive))
                    sbMsg.AppendLine("Keep-Alive: " + keepAlive);

                if (!string.IsNullOrWhiteSpace(cacheControl))
                    sbMsg.AppendLine("Cache-Control: " + cacheControl);

                sbMsg.AppendLine("");
                sbMsg.AppendLine(body);

                response = sbMsg.ToString();

                return true;
            }
        }
        // Browser helper methods

        private static int FindOpenPort()
        {
            List<int> used = new List<int>();

            foreach (IPEndPoint endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                used.Add(endPoint.Port);

            int port = -1;

            // 49152-65535 is the dynamic port range. Only listening ports are checked.
            for (int i = 49152; i <= 65535; ++i)
                if (!used.Contains(i))
                {
                    port = i;
                    break;
                }

            return port;
        }

        // Generates a verification id, returns it just in case you want to use it elsewhere before remote registration
        public static string GenerateVerificationCode()
        {
            // Also stores the code, so every caller sees the newest one.
            browser_verification_code = System.Guid.NewGuid().ToString();
            return browser_verification_code;
        }

        private static Dictionary<string, string> ParseHeader()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();

            return headers;
        }

        private static void DisposeListener()
        {
            Console.WriteLine("Terminating server...");

            // Joining its own thread would never return.
            if (Thread.CurrentThread != thread)
                thread.Join();
            listener.Stop();
        }
    }
}
