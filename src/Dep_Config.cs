/*
 * Keeps the program's local SQLite store of users, devices and measurement samples, all reached
 * through one shared static connection that StartConnection opens and EndConnection closes; most
 * database methods first check that this connection is open and otherwise return a neutral value.
 * The logged-in user's name, tokens and device list live in static properties. LoadConfigFile
 * fills them from the single user row marked active, and UserLogin writes them back. Queries scope
 * rows by currentuser, or by local_user when that is null. Samples are never deleted: edits,
 * renames and removals insert new rows and set active to FALSE on old ones, and the changes are
 * reported to Dep_Server_Polling.RegisterData. The Retrieve and UpdateLast methods give the sync
 * process timestamps, ids and per-row digests, and two SSID helpers rearrange and check strings.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Security;
using System.Threading.Tasks;

namespace BraraTra
{
    /// <summary>
    /// All members are static, so one connection and one set of user state are shared by the whole
    /// program.
    /// </summary>
    class Dep_Config
    {
        /// <summary>
        /// Application.LocalUserAppDataPath ends in a per-version folder; taking its parent puts
        /// the data file beside that folder, so the file survives LoadConfigFile deleting the
        /// version folder.
        /// </summary>
        private static string current_file_path = Path.GetDirectoryName(Application.LocalUserAppDataPath);
        private static string config_file_path = Path.Combine(current_file_path, "data.seldelor");
        /// <summary>
        /// DatabaseInitialize applies this value with SetPassword when it creates the file, and
        /// StartConnection passes it in the connection string, so both uses must stay equal.
        /// </summary>
        private const string database_pass = "DATABASE_PASSWORD";

        /// <summary>
        /// Plain-text token in memory; UserLogin stores it encrypted and LoadConfigFile decrypts it
        /// back. A blank value in either token makes UserLogin return without writing.
        /// </summary>
        public static string servertoken { get; set; } = "";
        public static string clienttoken { get; set; } = "";
        /// <summary>
        /// Starts as an empty string, which is used as a real user key rather than the fallback:
        /// queries switch to local_user only when this is null, as after LoadConfigFile finds more
        /// than one active user.
        /// </summary>
        public static string currentuser { get; set; } = "";
        /// <summary>
        /// Device ids seen for the user; UpdateDeviceEntry adds to it without duplicates and
        /// UserLogin saves it as JSON in the user row's devices column.
        /// </summary>
        public static List<string> user_devices { get; set; } = new List<string>();

        /// <summary>
        /// The single connection every method uses; it is null until StartConnection or
        /// DatabaseInitialize assigns it.
        /// </summary>
        private static SQLiteConnection conn;
        public static SslStream ssl2server { get; set; }

        /// <summary>
        /// Mirrors the user row's sync_enabled column: 1 by default, and 0 when LoadConfigFile
        /// cannot parse the stored value or clears a conflicting state.
        /// </summary>
        public static int sync_enabled=1;

        /// <summary>
        /// Known schema digests, oldest first. ValidateDatabaseStructure treats a match on the
        /// entry enumerated last as current and a match on any earlier entry as outdated. Any
        /// change to the CREATE statements changes the digest, so its new value must be appended at
        /// the end.
        /// </summary>
        public static Dictionary<string, string> structure_hash = new Dictionary<string, string>() { { "base", "9d907b3ec47fbd892588de6db6651e73" } };
        /// <summary>
        /// Key written to the user column whenever currentuser is null.
        /// </summary>
        public const string local_user = "!local";

        /// <summary>
        /// Fingerprints the schema of the user, device and sample tables and compares it with
        /// structure_hash. It returns true only when the digest equals the last entry. An unknown
        /// digest or an older one throws into the catch, which writes the message to the console
        /// and returns false. It uses the shared conn, so it must run after the connection is
        /// opened.
        /// </summary>
        private static bool ValidateDatabaseStructure()
        {
            try
            {
                Dictionary<string, List<Dictionary<object, object>>> structure = new Dictionary<string, List<Dictionary<object, object>>>();

                foreach (string v in new List<string> { "user", "device", "sample" })
                {
                    structure.Add(v, new List<Dictionary<object, object>>());

                    //Get Structure
                    SQLiteCommand s = new SQLiteCommand("PRAGMA table_info('" + v + "')", conn);
                    int d = 0;
                    SQLiteDataReader r = s.ExecuteReader();
                    while (r.Read())
                    {
                        structure[v].Add(new Dictionary<object, object>());
                        //get columns name
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            structure[v][d].Add(r.GetName(i), r.GetValue(i));
                        }
                        d++;
                    }
                    r.Close();
                    s.Dispose();
                }
                // Example: the text has the form
                // {"user":[{"cid":0,"name":"uID",...},...],"device":[...],"sample":[...]}. Even a
                // changed default value alters this text and therefore the MD5 digest.
                string database_md5 = Dep_AES_Encrypt.CalculateMD5Hash(
                    JsonConvert.SerializeObject(structure)
                );

                if (!structure_hash.ContainsValue(database_md5))
                {
                    throw new Exception("Data file corrupted. No matching hashes found. Hash given " + database_md5);
                }
                else if (structure_hash.Last().Value != database_md5)
                {
                    throw new Exception("Data structure has since been updated. Attempting repair. Hash given " + database_md5);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
            return true;
        }


        /// <summary>
        /// Creates the data file and its schema, then closes the connection, so StartConnection
        /// must open a fresh one afterwards. StartConnection calls this only when the file does not
        /// exist yet.
        /// </summary>
        public static void DatabaseInitialize()
        {
            SQLiteConnection.CreateFile(config_file_path);
            conn = new SQLiteConnection("Data Source=" + config_file_path + ";Version=3;");
            // SetPassword before Open makes the new file use this password; it must match the
            // Password given by StartConnection.
            conn.SetPassword(database_pass);
            conn.Open();

            // One row per user name, with encrypted tokens, the JSON device list and sync
            // bookkeeping (lastSync, lastSync_ID). active marks the logged-in row, and
            // sync_enabled defaults to 1.
            SQLiteCommand s = new SQLiteCommand("CREATE TABLE user (uID INTEGER PRIMARY KEY AUTOINCREMENT, user VARCHAR(256), stoken VARCHAR(2048), ctoken VARCHAR(2048), active BOOLEAN DEFAULT FALSE, lastSync DATETIME DEFAULT null, lastSync_ID INT DEFAULT 0, devices TEXT DEFAULT null, sync_enabled int DEFAULT 1)", conn);
            s.ExecuteNonQuery();
            s.Dispose();

            // device.id is UNIQUE, so UpdateDeviceEntry's look-up by id finds at most one row. A
            // new device starts with totalUsage 0 and totalLight NULL.
            SQLiteCommand s2 = new SQLiteCommand("CREATE TABLE device (uID INTEGER PRIMARY KEY AUTOINCREMENT, id VARCHAR(256) UNIQUE, name VARCHAR(2048), type VARCHAR(256), firstActive DATETIME DEFAULT CURRENT_TIMESTAMP, totalUsage INT DEFAULT 0, totalLight VARCHAR(256))", conn);
            s2.ExecuteNonQuery();
            s2.Dispose();

            // verify is UNIQUE and identifies a row during sync. last_changed defaults to SQLite's
            // CURRENT_TIMESTAMP, which is UTC.
            SQLiteCommand s3 = new SQLiteCommand("CREATE TABLE sample (uID INTEGER PRIMARY KEY AUTOINCREMENT, user VARCHAR(256), device VARCHAR(256), recordTime DATETIME, reading VARCHAR(1024), conditions TEXT, misc TEXT, std VARCHAR(1024), sampleName VARCHAR(1024), seriesName VARCHAR(1024), active BOOLEAN DEFAULT TRUE, verify VARCHAR(128) UNIQUE, last_changed DATETIME NOT null DEFAULT CURRENT_TIMESTAMP)", conn);
            s3.ExecuteNonQuery();
            s3.Dispose();

            // Refreshes last_changed on every update of a sample, so deactivating a row makes
            // RetrieveLastUnSync report it as changed. The trigger's own UPDATE does not fire it
            // again, because SQLite has recursive triggers off by default.
            SQLiteCommand s4 = new SQLiteCommand("CREATE TRIGGER update_sample_timestamp AFTER UPDATE ON sample BEGIN UPDATE sample SET last_changed = datetime('now') WHERE uID = new.uID; END;", conn);
            s4.ExecuteNonQuery();
            s4.Dispose();

            conn.Close();
        }


        /// <summary>
        /// Must run before the other methods here, which otherwise return early. A schema mismatch
        /// reported by ValidateDatabaseStructure is only written to the console, and the connection
        /// stays open either way.
        /// </summary>
        public static void StartConnection()
        {
            if (!File.Exists(config_file_path))
            {
                DatabaseInitialize();
            }
            conn = new SQLiteConnection("Data Source=" + config_file_path + ";Version=3;Password=" + database_pass);
            conn.Open();

            ValidateDatabaseStructure();
        }
        /// <summary>
        /// Closes only an open connection, so calling it twice or before StartConnection does
        /// nothing.
        /// </summary>
        public static void EndConnection()
        {
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
            {
                conn.Close();
            }
        }


        /// <summary>
        /// Saves the in-memory login and makes it the only active user row. Example: with both
        /// tokens set and currentuser "u1", it checks whether a u1 row exists, updates or inserts
        /// it, sets every row inactive, and then sets u1 active. If the write touched no row, every
        /// user ends up inactive.
        /// </summary>
        public static void UserLogin()
        {
            if (string.IsNullOrWhiteSpace(servertoken) || string.IsNullOrWhiteSpace(clienttoken)) {return;}

            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return; }

            // currentuser is null only after LoadConfigFile clears a conflict; an empty string is
            // stored as it is.
            string user_fallback = currentuser !=null?currentuser:local_user;
            // The order is user, encrypted server token, encrypted client token, device JSON; the
            // indexes used below depend on it.
            string[] payload = { user_fallback, Dep_AES_Encrypt.EncryptStringAES(servertoken,false), Dep_AES_Encrypt.EncryptStringAES(clienttoken,false), JsonConvert.SerializeObject(user_devices) };
            string v = "SELECT uID FROM user WHERE user = @user";
            SQLiteCommand s = new SQLiteCommand(v, conn);
            s.Parameters.AddWithValue("@user", payload[0]);
            SQLiteDataReader r = s.ExecuteReader();
            // Only the existence of a row matters, so HasRows is read before the reader is closed.
            bool has_row = r.HasRows;
            s.Dispose();
            r.Close();
            if (has_row)
            {   //update token
                Console.WriteLine("User exists, updating");
                v = "UPDATE user SET stoken = @stoken, ctoken = @ctoken, devices = @devices, sync_enabled = @sync_enabled WHERE user = @user";
            } //insert user
            else
            {
                Console.WriteLine("User new, inserting");
                v = "INSERT INTO user (user, stoken, ctoken, devices, sync_enabled) VALUES (@user, @stoken, @ctoken, @devices, @sync_enabled)";
            }
            s = new SQLiteCommand(v, conn);
            s.Parameters.AddWithValue("@user", payload[0]);
            s.Parameters.AddWithValue("@stoken", payload[1]);
            s.Parameters.AddWithValue("@ctoken", payload[2]);
            s.Parameters.AddWithValue("@devices", payload[3]);
            s.Parameters.AddWithValue("@sync_enabled", sync_enabled);

            int affectedRows = s.ExecuteNonQuery();
            s.Dispose();

            // Deactivating every row before activating one keeps at most one active user, which
            // LoadConfigFile relies on.
            v = "UPDATE user SET active = FALSE";
            s = new SQLiteCommand(v, conn);
            s.ExecuteNonQuery();
            s.Dispose();
            if (affectedRows > 0)
            {   //update active status to 1
                v = "UPDATE user SET active = TRUE WHERE user = @user";
                s = new SQLiteCommand(v, conn);
                s.Parameters.AddWithValue("@user", payload[0]);
                s.ExecuteNonQuery();
                s.Dispose();
            }

        }
        /// <summary>
        /// Logs out by clearing active on every row, so the next LoadConfigFile finds no user; the
        /// tokens held in memory are left as they are.
        /// </summary>
        public static void UserLogout()
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return; }

            SQLiteCommand s = new SQLiteCommand("UPDATE user SET active = FALSE", conn);
            int rowsupdated = s.ExecuteNonQuery();
            Console.WriteLine("Updated " + rowsupdated + " rows");
            s.Dispose();
        }

        /// <summary>
        /// Restores the last active user into the static fields. The version-folder removal runs
        /// even without a connection, and it removes only the per-version folder; the data file
        /// sits one level above it (see current_file_path).
        /// </summary>
        public static void LoadConfigFile()
        {
            //Clear versions folder for fresh start
            if (Directory.Exists(Application.LocalUserAppDataPath))
            {
                Console.WriteLine("Version folder exists, deleting");
                Directory.Delete(Application.LocalUserAppDataPath);
            }

            //START CONFIG FILE PARSE
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return; }

            // The loop keeps the values of the last row read and counts the rows, so a second
            // active row is detected after the loop rather than stopping it.
            SQLiteCommand s = new SQLiteCommand("SELECT * FROM user WHERE active = TRUE", conn);
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();

            bool has_row = r.HasRows;
            int row_counter = 0;
            if (has_row)
            {
                while (r.Read())
                {
                    row_counter++;
                    currentuser = r["user"].ToString();
                    servertoken = Dep_AES_Encrypt.DecryptStringAES(r["stoken"].ToString());
                    clienttoken = Dep_AES_Encrypt.DecryptStringAES(r["ctoken"].ToString());
                    // Example: a stored "1" gives 1, while anything that does not parse gives 0,
                    // which turns sync off.
                    if(!int.TryParse(r["sync_enabled"].ToString(),out sync_enabled))
                    {
                        sync_enabled = 0;//default fail state for sync
                    }
                    try
                    {
                        // UserLogin writes a null list as the text "null", which is turned back
                        // into an empty list here; JSON that fails to deserialize is caught and
                        // also yields an empty list.
                        user_devices = r["devices"].ToString() == "null"? new List<string>():JsonConvert.DeserializeObject<List<string>>(r["devices"].ToString());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                        user_devices = new List<string>();
                    }

                }
            }
            r.Close();
            // More than one active row breaks the single-active rule kept by UserLogin. All user
            // state is cleared and every row is deactivated, so the next start behaves as logged
            // out and queries fall back to local_user.
            if (row_counter > 1)
            {//This should not be possible. Databases are corrupted or ill implemented. Clear database.
                currentuser = null;
                servertoken = null;
                clienttoken = null;
                sync_enabled = 0;

                SQLiteCommand s2 = new SQLiteCommand("UPDATE user SET active = FALSE", conn);
                s2.ExecuteNonQuery();
                s2.Dispose();
            }

        }

        /// <summary>
        /// Returns the stored sync flag for the current user. It gives 0 without a connection or
        /// for a value that does not parse, and 1 when the user has no row, matching the column
        /// default.
        /// </summary>
        public static int LoadUserSync()
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return 0; }

            string v = "SELECT sync_enabled FROM user WHERE user = @user";
            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand(v, conn);
            s.Parameters.AddWithValue("@user", user_fallback);

            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();
            if (r.HasRows)
            {
                r.Read();
                if (!int.TryParse(r["sync_enabled"].ToString(), out int se)) { se = 0; }
                r.Close();
                return se;
            }
            r.Close();

            return 1;
        }

        /// <summary>
        /// Keeps a device's row in step with the in-memory device. On the first call for a device
        /// object (sql_initialized false), an existing row's totals are loaded into the object;
        /// later calls write the object's totals back. Returns true only when exactly one row was
        /// written. The id is added to user_devices regardless of the result.
        /// </summary>
        public static bool UpdateDeviceEntry(Dep_Device device)
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }

            SQLiteCommand s = new SQLiteCommand("SELECT uID, totalUsage, totalLight FROM device WHERE id = @id", conn);
            s.Parameters.AddWithValue("@id", device.device_id);
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();

            if (r.HasRows)
            {//Entry exists
                r.Read();
                if (!device.sql_initialized)
                {//First connection since app load, pull database record in. 
                    // GetValue(1) and GetValue(2) follow the SELECT order uID, totalUsage,
                    // totalLight; a NULL totalLight reads as an empty string.
                    device.SetUptime(r.GetValue(1).ToString());
                    device.SetLightTime(r.GetValue(2).ToString());
                    device.sql_initialized = true;
                }
                Console.WriteLine("Device found, updating.");
                s = new SQLiteCommand("UPDATE device SET name = @name, type = @type, totalUsage = @totalUsage, totalLight = @totalLight WHERE id = @id", conn);
                s.Parameters.AddWithValue("@name", device.device_name);
                s.Parameters.AddWithValue("@type", device.device_type);
                // The stored totals are replaced by the object's values, which already include
                // what was loaded on the first call.
                s.Parameters.AddWithValue("@totalUsage", device.GetUptime(true));
                s.Parameters.AddWithValue("@totalLight", device.GetLightTime());
                s.Parameters.AddWithValue("@id", device.device_id);
            }
            else
            {
                if (!device.sql_initialized)
                {//Not relevant on first use
                    // No stored totals exist yet, so the object is reset to "0" and "[]" to start
                    // counting from nothing.
                    device.SetUptime("0");
                    device.SetLightTime("[]");
                    device.sql_initialized = true;
                }
                Console.WriteLine("Device not in database. Adding.");
                // The insert leaves the totals at their column defaults. They are first written on
                // the next call, which takes the update branch.
                s = new SQLiteCommand("INSERT INTO device (id,name,type) VALUES (@id,@name,@type)", conn);
                s.Parameters.AddWithValue("@id", device.device_id);
                s.Parameters.AddWithValue("@name", device.device_name);
                s.Parameters.AddWithValue("@type", device.device_type);
            }
            r.Close();

            int rowAffected = s.ExecuteNonQuery();
            s.Dispose();

            if (!user_devices.Contains(device.device_id))
            {
                user_devices.Add(device.device_id);
            }

            if (rowAffected == 1) { return true; }

            return false;
        }
        /// <summary>
        /// Prints every row of a table, tab-separated. The name is wrapped in double quotes with
        /// inner quotes doubled, so it is always read as one identifier; for example, a"b becomes
        /// "a""b". A null name becomes the empty name.
        /// </summary>
        public static void DumpAll(string tableName)
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return; }

            SQLiteCommand s = new SQLiteCommand("SELECT * FROM \"" + (tableName ?? "").Replace("\"", "\"\"") + "\"", conn);
            SQLiteDataReader r = s.ExecuteReader();
            while (r.Read())
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    Console.Write(r.GetValue(i) + "\t");
                }
                Console.WriteLine("");
            }
            r.Close();
            s.Dispose();
        }
        /// <summary>
        /// Renames (mode 4) or removes (mode 5) a whole series of the current user on one device,
        /// then reports the change to the server. Any other mode, or mode 4 with a blank name,
        /// changes nothing and returns false. Returns true only when the local change succeeded and
        /// RegisterData reported success. The series list UI is refreshed whenever the length
        /// checks pass.
        /// </summary>
        public async static Task<bool> UpdateSeriesEntry(Dep_Device device, string seriesName, int mode, string seriesName_new="")
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }

            string user_fallback = currentuser != null ? currentuser : local_user;
            string encrypted_seriesName = Dep_AES_Encrypt.EncryptStringAES(seriesName,true);
            // An empty new name stays empty instead of being encrypted, so the length check below
            // and any mode 4 copies use the empty string.
            string encrypted_seriesName_new = seriesName_new.Length > 0 ? Dep_AES_Encrypt.EncryptStringAES(seriesName_new, true) : "";

            // Lengths are checked on the encrypted text because that is what the columns store;
            // the limits are in ValidateLength.
            if (!ValidateLength("seriesName", encrypted_seriesName) || !ValidateLength("seriesName", encrypted_seriesName_new) || !ValidateLength("user", user_fallback))
            {
                Console.WriteLine("SQL length violated");
                return false;
            }

            bool successfulDatabaseModification=false;

            // RegisterData receives this map: the encrypted series, user, device and mode, plus
            // new_series and a verify map in mode 4.
            Dictionary<string, string> payload_info = new Dictionary<string, string>();
            payload_info["series"] = encrypted_seriesName;
            payload_info["user"] = user_fallback;
            payload_info["device"] = device.device_id;
            payload_info["mode"] = mode.ToString();




            string v;
            SQLiteCommand s;
            // Mode 4 copies instead of updating in place. Each active row of the series is
            // inserted again with the new name and a new verify token, and the old rows are
            // deactivated only after the server accepts the change.
            if (mode == 4 && seriesName.Trim().Length > 0)
            {
                payload_info["new_series"] = encrypted_seriesName_new;
                Dictionary<string, string> oldVerifytoNewVerify = new Dictionary<string, string>();

                List<Dictionary<string, object>> old_rows = new List<Dictionary<string, object>>();
                List<string> column_names = new List<string>();
                v = "SELECT * FROM sample WHERE seriesName = @seriesName AND user = @user AND device = @device AND active = TRUE";
                s = new SQLiteCommand(v, conn);
                s.Parameters.AddWithValue("@seriesName", encrypted_seriesName);
                s.Parameters.AddWithValue("@user", user_fallback);
                s.Parameters.AddWithValue("@device", device.device_id);
                SQLiteDataReader r = s.ExecuteReader();

                if (r.HasRows)
                {

                    int counter = -1;
                    while (r.Read())
                    {
                        // The column list is taken once, from the first row, and leaves out uID so
                        // that the copies get new keys. Every other column, including recordTime,
                        // active and last_changed, is copied unchanged.
                        if (column_names.Count == 0)
                        {
                            for (int i = 0; i < r.FieldCount; i++)
                            {

                                if (r.GetName(i) == "uID")
                                {

                                    continue;
                                }
                                column_names.Add(r.GetName(i));
                            }
                        }
                        old_rows.Add(new Dictionary<string, object>());
                        ++counter;
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            old_rows[counter].Add(r.GetName(i), r.GetValue(i));
                        }
                    }
                }
                r.Close();
                s.Dispose();

                if (old_rows.Count > 0)
                {
                    try
                    {
                        // Example: the columns user, device, seriesName give INSERT INTO sample
                        // (user,device,seriesName) VALUES (@user,@device,@seriesName); each
                        // parameter name is its column name.
                        v = "INSERT INTO sample (" + String.Join(",", column_names) + ") VALUES (@" + String.Join(",@", column_names) + ")";
                        for (int i = 0; i < old_rows.Count; i++)
                        {
                            s = new SQLiteCommand(v, conn);
                            for (int j = 0; j < column_names.Count; j++)
                            {

                                // A missing column, or an insert that does not add exactly one
                                // row, throws into the catch. That leaves
                                // successfulDatabaseModification false, so neither the server call
                                // nor the deactivation runs.
                                if (!(old_rows[i].ContainsKey(column_names[j])))
                                {
                                    throw new Exception();
                                }
                                if (column_names[j] == "seriesName")
                                {
                                    s.Parameters.AddWithValue("@seriesName", encrypted_seriesName_new);
                                }
                                else if (column_names[j] == "verify")
                                {
                                    // verify is UNIQUE, so each copy needs a new token. The map
                                    // goes from new token to old token, so that each copy can be
                                    // linked to its source.
                                    string newone = Guid.NewGuid().ToString();
                                    s.Parameters.AddWithValue("@verify", newone);
                                    oldVerifytoNewVerify[newone] = old_rows[i][column_names[j]].ToString();
                                }
                                else
                                {
                                    s.Parameters.AddWithValue("@" + column_names[j], old_rows[i][column_names[j]]);
                                }
                            }
                            int af_row = s.ExecuteNonQuery();
                            if (af_row != 1)
                            {
                                throw new Exception();
                            }
                            s.Dispose();
                        }
                        successfulDatabaseModification = true;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
                // Written even when nothing was copied, and then it holds {}. With no rows copied,
                // the method returns false without contacting the server.
                payload_info["verify"] = JsonConvert.SerializeObject(oldVerifytoNewVerify);


            }
            else if (mode == 5)
            {
                // The literal "All samples" selects every sample of the user on this device
                // instead of one series. The server then gets a series key built from user, device
                // and the current Unix seconds; for example, user !local, device D1 and 1234
                // seconds give "!local:D1:1234".
                if (seriesName == "All samples")
                {
                    v = "UPDATE sample SET active = FALSE WHERE user = @user AND device = @device";
                    s = new SQLiteCommand(v, conn);

                    s.Parameters.AddWithValue("@user", user_fallback);
                    s.Parameters.AddWithValue("@device", device.device_id);

                    payload_info["series"] = user_fallback + ":" + device.device_id + ":" + DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
                }
                else
                {
                    v = "UPDATE sample SET active = FALSE WHERE seriesName = @seriesName AND user = @user AND device = @device";
                    s = new SQLiteCommand(v, conn);

                    s.Parameters.AddWithValue("@seriesName", encrypted_seriesName);
                    s.Parameters.AddWithValue("@user", user_fallback);
                    s.Parameters.AddWithValue("@device", device.device_id);
                }

                // Any matching row counts, whether or not it was still active, because the WHERE
                // clause does not test active.
                if (s.ExecuteNonQuery() > 0) { successfulDatabaseModification = true; }
                s.Dispose();
            }

            if (successfulDatabaseModification)
            { //check status from upload function
                // The server result replaces the local one, so a failed upload makes the method
                // return false even though the local rows have already changed.
                successfulDatabaseModification = await Dep_Server_Polling.RegisterData(payload_info);
            }

            // The old rows are deactivated only after both the copy and the upload succeed. If the
            // upload fails, the old series and its copy both stay active.
            if (successfulDatabaseModification && mode == 4)
            {
                //Disabling original series as per user request
                v = "UPDATE sample SET active = FALSE WHERE seriesName = @seriesName AND user = @user AND device = @device";
                s = new SQLiteCommand(v, conn);

                s.Parameters.AddWithValue("@seriesName", encrypted_seriesName);
                s.Parameters.AddWithValue("@user", user_fallback);
                s.Parameters.AddWithValue("@device", device.device_id);

                s.ExecuteNonQuery();
                s.Dispose();
            }

            Program.active_form_sync.UpdateSeriesListUI();

            return successfulDatabaseModification;
        }
        /// <summary>
        /// Applies server-side changes inside one transaction. Each "rm" and "rm_add" entry
        /// deactivates the matching samples of the current user, and each "rm_add" entry is then
        /// inserted as a new row, so rm_add works as a replace. Any failure, including a missing
        /// key, rolls back everything and returns false.
        /// </summary>
        public static bool UpdateFromSync(Dictionary<string, List<Dictionary<string, Dictionary<string,string>>>> update_data)
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }

            string user_fallback = currentuser != null ? currentuser : local_user;

            using (SQLiteCommand s = new SQLiteCommand(conn))
            {
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        string v;
                        v = "UPDATE sample SET active = FALSE WHERE sampleName = @sampleName AND seriesName = @seriesName AND user = @user AND device = @device";
                        s.CommandText = v;

                        // Both keys must be present in update_data; a missing one throws
                        // KeyNotFoundException into the catch and rolls back the batch.
                        foreach (string type in new[] { "rm", "rm_add" })
                        {
                            var data = update_data[type];
                            for (int i = 0; i < data.Count; i++)
                            {
                                // Each entry holds a "device" map, with the reading fields and
                                // Device Id, and a "sample" map, with series, sample and an
                                // optional verify. The series and sample values are used exactly
                                // as given.
                                var sample_info = data[i]["device"];
                                var sample_details = data[i]["sample"];

                                string seriesName = sample_details["series"];
                                string sampleName = sample_details["sample"];
                                string reading = sample_info.ContainsKey("Reading") ? sample_info["Reading"] : "";
                                string std = sample_info.ContainsKey("Standard Deviation") ? sample_info["Standard Deviation"] : "";
                                string expCond = sample_info.ContainsKey("exp_conditions") ? sample_info["exp_conditions"]:"";
                                string expMisc = sample_info.ContainsKey("exp_misc") ? sample_info["exp_misc"] : "";

                                // The length checks run in this removal loop, which also covers
                                // every rm_add entry before its later insert.
                                if(!ValidateLength("seriesName",seriesName)|| !ValidateLength("sampleName", sampleName)|| !ValidateLength("user", user_fallback)|| !ValidateLength("reading", reading)|| !ValidateLength("std", std)|| !ValidateLength("conditions", expCond)|| !ValidateLength("misc", expMisc)){
                                    Console.WriteLine("SQL length violated");
                                    throw new Exception("Invalid data detected");
                                }

                                s.Parameters.AddWithValue("@sampleName", sampleName);
                                s.Parameters.AddWithValue("@seriesName", seriesName);
                                s.Parameters.AddWithValue("@user", user_fallback);
                                s.Parameters.AddWithValue("@device", sample_info["Device Id"]);
                                s.ExecuteNonQuery();
                                Console.WriteLine("Data removed");
                            }
                        }

                        // An inserted row keeps the verify sent by the server when there is one,
                        // and otherwise gets a new GUID. Because verify is UNIQUE, a duplicate
                        // makes the insert throw and the whole batch roll back.
                        v = "INSERT INTO sample (user,device,recordTime,reading,std,sampleName,seriesName,verify,conditions,misc) VALUES (@user,@device,@recordTime,@reading,@std,@sampleName,@seriesName,@verify,@conditions,@misc)";
                        s.CommandText = v;

                        for (int i = 0; i < update_data["rm_add"].Count; i++)
                        {
                            string vtoken = Guid.NewGuid().ToString();

                            var sample_info = update_data["rm_add"][i]["device"];
                            var sample_details = update_data["rm_add"][i]["sample"];

                            string seriesName = sample_details["series"];
                            string sampleName = sample_details["sample"];
                            string reading = sample_info.ContainsKey("Reading") ? sample_info["Reading"] : "";
                            string std = sample_info.ContainsKey("Standard Deviation") ? sample_info["Standard Deviation"] : "";
                            string expCond = sample_info.ContainsKey("exp_conditions") ? sample_info["exp_conditions"] : "";
                            string expMisc = sample_info.ContainsKey("exp_misc") ? sample_info["exp_misc"] : "";

                            s.Parameters.AddWithValue("@user", user_fallback);
                            s.Parameters.AddWithValue("@device", sample_info["Device Id"]);
                            string verify = sample_details.ContainsKey("verify") ? sample_details["verify"] : vtoken;
                            s.Parameters.AddWithValue("@verify", verify);
                            s.Parameters.AddWithValue("@recordTime", sample_info["Timestamp"]);
                            s.Parameters.AddWithValue("@reading", reading);
                            // This reads the "Standard Deviation" key directly, so an entry
                            // without it throws and rolls back the batch.
                            s.Parameters.AddWithValue("@std", sample_info["Standard Deviation"]);
                            s.Parameters.AddWithValue("@sampleName", sampleName);
                            s.Parameters.AddWithValue("@seriesName", seriesName);
                            s.Parameters.AddWithValue("@conditions", expCond);
                            s.Parameters.AddWithValue("@misc", expMisc);
                            int row = s.ExecuteNonQuery();

                            if (row <= 0)
                            {
                                throw new Exception("Data update failed!");
                            }
                            Console.WriteLine("Data saved!");
                            Console.WriteLine(verify);
                        }
                        // The commit happens only after every row has succeeded, so one call never
                        // leaves the local store partly updated.
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        trans.Rollback();
                        s.Dispose();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds, edits or removes one sample and, unless no_sync is set, reports it to the server.
        /// The mode sent is 1 for removal only (no_add), 2 for an edit copied from the row named by
        /// sample_info["verify"], and 3 for a new reading taken from device.output_buffer. Returns
        /// true when the local write succeeds and, if synced, RegisterData succeeds as well.
        /// </summary>
        public static async Task<bool> UpdateSampleEntry(Dep_Device device, Dictionary<string, string> sample_info, Dictionary<string, string> sample_edit = null, bool no_add=false, bool no_sync=false)
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }


            // Names, reading and edited values are stored encrypted, so look-ups such as
            // FlagDupSampleName compare encrypted forms. std is stored exactly as given.
            string seriesName = Dep_AES_Encrypt.EncryptStringAES(sample_info["series"],true);
            string sampleName = Dep_AES_Encrypt.EncryptStringAES(sample_info["sample"],true);
            string newSampleName = sample_edit != null && sample_edit.ContainsKey("sampleName") ? Dep_AES_Encrypt.EncryptStringAES(sample_edit["sampleName"],true) : "";
            string reading = device.output_buffer.ContainsKey("Reading") ? Dep_AES_Encrypt.EncryptStringAES(device.output_buffer["Reading"],true) : "";
            string exp_conditions = device.output_buffer.ContainsKey("exp_conditions") ? Dep_AES_Encrypt.EncryptStringAES(device.output_buffer["exp_conditions"],false) : "";
            string exp_edit_cond = sample_edit != null && sample_edit.ContainsKey("exp_conditions") ? Dep_AES_Encrypt.EncryptStringAES(sample_edit["exp_conditions"],true) : "";
            string misc = device.output_buffer.ContainsKey("exp_misc") ? Dep_AES_Encrypt.EncryptStringAES(device.output_buffer["exp_misc"],false) : "";
            string misc_edit = sample_edit != null && sample_edit.ContainsKey("exp_misc") ? Dep_AES_Encrypt.EncryptStringAES(sample_edit["exp_misc"],true) : "";
            string std = device.output_buffer.ContainsKey("Standard Deviation") ? device.output_buffer["Standard Deviation"] : "";

            bool successfulDatabaseModification=false;
            int modification_mode = -1;

            Dictionary<string, string> payload_info = new Dictionary<string, string>();

            //Flag duplicate names
            int uid = FlagDupSampleName(seriesName, sampleName, device.device_id);
            string user_fallback = currentuser != null ? currentuser : local_user;

            // All length checks run before any write, so a value that is too long leaves the
            // database unchanged; the duplicate look-up above only reads.
            if (!ValidateLength("seriesName", seriesName) || !ValidateLength("sampleName", sampleName) || !ValidateLength("user", user_fallback) || !ValidateLength("sampleName", newSampleName) || !ValidateLength("reading", reading) || !ValidateLength("std", std) || !ValidateLength("conditions", exp_conditions) || !ValidateLength("conditions", exp_edit_cond) || !ValidateLength("misc", misc) || !ValidateLength("misc", misc_edit))
            {
                Console.WriteLine("SQL length violated");
                return false;
            }

            // uid is -1 when no active sample has these names. Otherwise that sample is
            // deactivated, leaving at most one active row per name. For an edit this is usually
            // the source row; the copy below still works, because it finds its source by verify
            // without testing active.
            if (uid != -1)
            {
                SQLiteCommand s = new SQLiteCommand("UPDATE sample SET active = FALSE WHERE sampleName = @sampleName AND seriesName = @seriesName AND user = @user AND device = @device", conn);
                s.Parameters.AddWithValue("@sampleName", sampleName);
                s.Parameters.AddWithValue("@seriesName", seriesName);
                s.Parameters.AddWithValue("@user", user_fallback);
                s.Parameters.AddWithValue("@device", device.device_id);
                s.ExecuteNonQuery();
                s.Dispose();
            }

            // With no_add the deactivation above is the whole change, and it counts as success
            // even when no row matched.
            if (no_add)
            {
                successfulDatabaseModification = true;
                modification_mode = 1;
            }
            else
            {
                string vtoken = Guid.NewGuid().ToString();

                Dictionary<string, string> vpair = new Dictionary<string, string>();
                // vpair maps the new token to the source row's verify for an edit, or to an empty
                // string for a new sample, and is sent as payload verify.
                vpair[vtoken] = String.Empty;

                //Insert a new record
                SQLiteCommand s;

                if (sample_edit != null)
                {
                    // Example: a sample_edit holding only sampleName gives SELECT
                    // user,device,recordTime,reading,std,seriesName,@verifyNew
                    // ,@sampleName,conditions,misc FROM sample WHERE verify = @verify. Only the
                    // edited fields change; everything else is copied.
                    s = new SQLiteCommand("INSERT INTO sample (user,device,recordTime,reading,std,seriesName,verify,sampleName,conditions,misc) SELECT user,device,recordTime,reading,std,seriesName,@verifyNew " + (newSampleName.Length > 0 ? ",@sampleName" : ",sampleName") + (exp_edit_cond.Length > 0 ? ",@conditions" : ",conditions") + (misc_edit.Length > 0 ? ",@misc" : ",misc") + " FROM sample WHERE verify = @verify", conn);
                    if (newSampleName.Length > 0) { s.Parameters.AddWithValue("@sampleName", newSampleName); payload_info["new_sample"] = newSampleName; }
                    if (exp_edit_cond.Length > 0) { s.Parameters.AddWithValue("@conditions", exp_edit_cond); payload_info["new_exp_conditions"] = exp_edit_cond; }
                    if (misc_edit.Length > 0) { s.Parameters.AddWithValue("@misc", misc_edit); payload_info["new_exp_misc"] = misc_edit; }
                    s.Parameters.AddWithValue("@verify", sample_info["verify"]);
                    s.Parameters.AddWithValue("@verifyNew", vtoken);

                    modification_mode = 2;
                    vpair[vtoken] = sample_info["verify"];
                }
                else
                {
                    s = new SQLiteCommand("INSERT INTO sample (user,device,recordTime,reading,conditions,misc,std,sampleName,seriesName,verify) VALUES (@user,@device,@recordTime,@reading,@conditions,@misc,@std,@sampleName,@seriesName,@verify)", conn);
                    s.Parameters.AddWithValue("@user", user_fallback);
                    s.Parameters.AddWithValue("@device", device.device_id);
                    // A verify supplied by the caller is reused; otherwise the new GUID is used.
                    // In both cases vpair keeps the GUID as its key.
                    string verify = sample_info.ContainsKey("verify") ? sample_info["verify"] : vtoken;
                    s.Parameters.AddWithValue("@verify", verify);
                    // Timestamp and Standard Deviation must be present in output_buffer; a missing
                    // key throws here.
                    s.Parameters.AddWithValue("@recordTime", device.output_buffer["Timestamp"]);
                    s.Parameters.AddWithValue("@reading", reading);
                    s.Parameters.AddWithValue("@conditions", exp_conditions);
                    s.Parameters.AddWithValue("@misc", misc);
                    s.Parameters.AddWithValue("@std", device.output_buffer["Standard Deviation"]);
                    s.Parameters.AddWithValue("@sampleName", sampleName);
                    s.Parameters.AddWithValue("@seriesName", seriesName);

                    modification_mode = 3;

                    payload_info["recordTime"] = device.output_buffer["Timestamp"];
                    payload_info["reading"] = reading;
                    payload_info["std"] = device.output_buffer["Standard Deviation"];
                    payload_info["conditions"] = exp_conditions;
                    payload_info["misc"] = misc;
                }
                // Zero inserted rows leave the result false, and the server is then not contacted.
                // This happens, for example, when no row has the given verify during an edit.
                int success_row = s.ExecuteNonQuery();
                s.Dispose();
                payload_info["verify"] = JsonConvert.SerializeObject(vpair);

                if (success_row > 0)
                {
                    Console.WriteLine("Data save complete");
                    successfulDatabaseModification = true;
                }
                else
                {
                    Console.WriteLine("Error occured saving data");
                }

            }

            // With no_sync set, nothing is uploaded and the UI is not refreshed, so the result
            // reflects only the local write.
            if (!no_sync)
            {
                payload_info["device"] = device.device_id;
                payload_info["sample"] = sampleName;
                payload_info["series"] = seriesName;
                payload_info["user"] = user_fallback;
                payload_info["mode"] = modification_mode.ToString();

                //upload
                if (successfulDatabaseModification)
                {//database modified continue submission to server
                    successfulDatabaseModification = await Dep_Server_Polling.RegisterData(payload_info);
                }

                Program.active_form_sync.UpdateSeriesListUI();

            }
            
            return successfulDatabaseModification;
        }

        /// <summary>
        /// Returns the uID of an active sample of the current user that has these series and sample
        /// names on the device. Returns -1 when there is none or no open connection. Callers pass
        /// the names already encrypted, as stored.
        /// </summary>
        public static int FlagDupSampleName(string seriesName, string sampleName, string deviceID)
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return -1; }

            int uid = -1;
            SQLiteCommand s = new SQLiteCommand("SELECT uID FROM sample WHERE seriesName = @seriesName AND sampleName = @sampleName AND user = @user AND device = @device AND active = TRUE", conn);
            s.Parameters.AddWithValue("@seriesName", seriesName);
            s.Parameters.AddWithValue("@sampleName", sampleName);
            s.Parameters.AddWithValue("@device", deviceID);
            string user_fallback = currentuser != null ? currentuser : local_user;
            s.Parameters.AddWithValue("@user", user_fallback); 
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();
            if (r.HasRows)
            {
                r.Read();
                uid = int.Parse(r["uID"].ToString());

            }
            r.Close();
            return uid;
        }

        /// <summary>
        /// Lists each series as "recordTime!device!seriesName", for example "T!D1!Run", newest
        /// recordTime first. With retrieve_all set, deviceID is ignored and every device of the
        /// user is covered.
        /// </summary>
        public static List<string> RetrieveSeriesList(string deviceID, bool retrieve_all=false)
        {
            List<string> sl = new List<string>();
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return sl; }

            //Series
            string user_fallback = currentuser != null ? currentuser : local_user;

            SQLiteCommand series_names;
            if (retrieve_all)
            {
                // The inner query keeps the highest uID of each user, device and series
                // combination, that is, its most recently inserted active row. Each series
                // therefore appears once, with that row's time.
                series_names = new SQLiteCommand("SELECT recordTime, seriesName, device FROM sample WHERE uID in (SELECT max(uID) FROM sample WHERE user = @user AND active = TRUE GROUP BY user || device || seriesName) ORDER BY recordTime DESC, seriesName ASC", conn);
                series_names.Parameters.AddWithValue("@user", user_fallback);
            }
            else
            {
                series_names = new SQLiteCommand("SELECT recordTime, seriesName, device FROM sample WHERE uID in (SELECT max(uID) FROM sample WHERE user = @user AND device = @device AND active = TRUE GROUP BY user || device ||seriesName) ORDER BY recordTime DESC, seriesName ASC", conn);
                series_names.Parameters.AddWithValue("@user", user_fallback);
                series_names.Parameters.AddWithValue("@device", deviceID);
            }

            SQLiteDataReader seriesnamereader = series_names.ExecuteReader();
            series_names.Dispose();
            if (seriesnamereader.HasRows)
            {
                while (seriesnamereader.Read())
                {
                    // A series name that does not decrypt is skipped instead of ending the list.
                    try
                    {
                        string seriesname = Dep_AES_Encrypt.DecryptStringAES(seriesnamereader["seriesName"].ToString());
                        string deviceid = seriesnamereader["device"].ToString();
                        string recordtime = seriesnamereader["recordTime"].ToString();
                        sl.Add(recordtime + "!" + deviceid + "!" + seriesname);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            seriesnamereader.Close();
            return sl;
        }

        /// <summary>
        /// Returns the active samples of the current user on one device, optionally limited to one
        /// series. Each is a dictionary with the keys Time, Series, Sample, Reading,
        /// exp_conditions, exp_misc and Standard Deviation, plus HiddenID when includeHiddenId is
        /// true. The series filter compares the encrypted form made here with the stored one.
        /// </summary>
        public static List<Dictionary<string, string>> RetrieveSampleData(string deviceID, string seriesName = "", bool includeHiddenId=true){
            string encrypted_seriesName = seriesName.Length > 0 ? Dep_AES_Encrypt.EncryptStringAES(seriesName, true) : "";
            var returnDat = new List<Dictionary<string, string>>();
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return returnDat; }


            string v = "SELECT * FROM sample WHERE user = @user AND device = @device AND active = TRUE";
            if (seriesName.Length > 0) { v += " AND seriesName = @seriesName"; }
            // The sort uses the stored encrypted seriesName, not the plain name.
            v += " ORDER BY seriesName ASC, recordTime DESC";

            SQLiteCommand s = new SQLiteCommand(v, conn);
            string user_fallback = currentuser!=null?currentuser:local_user;
            s.Parameters.AddWithValue("@user", user_fallback);
            s.Parameters.AddWithValue("@device", deviceID);
            if (seriesName.Length > 0) { s.Parameters.AddWithValue("@seriesName", encrypted_seriesName); }
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();

            if (r.HasRows)
            {
                while (r.Read())
                {
                    returnDat.Add(new Dictionary<string, string>());
                    returnDat.Last()["Time"] = r["recordTime"].ToString();
                    string field_value;
                    try
                    {
                        field_value = Dep_AES_Encrypt.DecryptStringAES(r["seriesName"].ToString());
                        returnDat.Last()["Series"] = field_value;

                        field_value = Dep_AES_Encrypt.DecryptStringAES(r["sampleName"].ToString());
                        returnDat.Last()["Sample"] = field_value;

                        field_value = Dep_AES_Encrypt.DecryptStringAES(r["reading"].ToString());
                        returnDat.Last()["Reading"] = field_value;

                        field_value = Dep_AES_Encrypt.DecryptStringAES(r["conditions"].ToString());
                        returnDat.Last()["exp_conditions"] = field_value;

                        field_value = Dep_AES_Encrypt.DecryptStringAES(r["misc"].ToString());
                        returnDat.Last()["exp_misc"] = field_value;
                    }
                    // A row with a field that does not decrypt is left out, as RetrieveSeriesList does.
                    catch(Exception) { returnDat.RemoveAt(returnDat.Count - 1); continue; }

                    returnDat.Last()["Standard Deviation"] = r["std"].ToString();
                    // HiddenID carries the verify token that UpdateSampleEntry expects back in
                    // sample_info["verify"] for an edit.
                    if (includeHiddenId) { returnDat.Last()["HiddenID"] = r["verify"].ToString(); }
                }
            }
            r.Close();
            return returnDat;
        }

        /// <summary>
        /// Returns the stored name of a device, or the id itself when the device has no row.
        /// </summary>
        public static string RetrieveDeviceConfig(string device_id)
        {
            string device_name = device_id;
            SQLiteCommand s = new SQLiteCommand("SELECT name FROM device WHERE id = @id", conn);
            s.Parameters.AddWithValue("@id", device_id);
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();
            if (r.HasRows)
            {
                r.Read();
                device_name = r["name"].ToString();
            }
            r.Close();
            return device_name;
        }

        /// <summary>
        /// Returns the current user's lastSync. Without a connection or a user row it returns a
        /// time 1000 years ago, so every sample counts as newer. A row whose lastSync does not
        /// parse, such as the NULL default, gives DateTime.MinValue, because TryParse sets its
        /// output to that on failure.
        /// </summary>
        public static DateTime RetrieveLastSyncTime()
        {
            DateTime date = DateTime.Now.AddYears(-1000);
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return date; }

            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand("SELECT lastSync FROM user WHERE user = @user", conn);
            s.Parameters.AddWithValue("@user", user_fallback);
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();
            if (r.HasRows)
            {
                r.Read();

                if (DateTime.TryParse(r.GetValue(0).ToString(), out date))
                {
                    r.Close();
                    return date;
                }
            }
            r.Close();

            return date;
        }
        /// <summary>
        /// Follows the same pattern for lastSync_ID: 0 without a connection, without a row, or when
        /// the stored value does not parse.
        /// </summary>
        public static int RetrieveLastSyncID()
        {
            int id = 0;
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return id; }

            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand("SELECT lastSync_ID FROM user WHERE user = @user", conn);
            s.Parameters.AddWithValue("@user", user_fallback);
            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();
            if (r.HasRows)
            {
                r.Read();

                if (int.TryParse(r.GetValue(0).ToString(), out id))
                {
                    r.Close();
                    return id;
                }
            }
            r.Close();

            return id;
        }
        /// <summary>
        /// Collects the current user's samples changed after lastsync, keyed by verify. Each value
        /// is a three-item list: last_changed as yyyy-MM-dd HH:mm:ss, active as "1" or "0", and an
        /// MD5 digest over the row's fields. Rows whose recordTime, active or last_changed do not
        /// parse are left out. verify is UNIQUE, so no key is written twice.
        /// </summary>
        public static Dictionary<string, List<string>> RetrieveLastUnSync(DateTime lastsync)
        {
            Dictionary<string, List<string>> return_items = new Dictionary<string, List<string>>();
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return return_items; }

            string user_fallback = currentuser != null ? currentuser : local_user;
            // SQLite sets last_changed in UTC and UpdateLastSyncTime also stores UTC, so both
            // sides of this comparison use one time base.
            SQLiteCommand s = new SQLiteCommand("SELECT user,device,recordTime,reading,std,sampleName,seriesName,active,verify,last_changed,conditions,misc FROM sample WHERE user = @user AND last_changed > @last_changed", conn);
            s.Parameters.AddWithValue("@user", user_fallback);
            s.Parameters.AddWithValue("@last_changed", lastsync);

            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();

            if (r.HasRows)
            {
                while (r.Read())
                {
                    DateTime record_time;
                    if (DateTime.TryParse(r["recordTime"].ToString(), out record_time))
                    {
                        // recordTime is reformatted before hashing, so the digest does not depend
                        // on how the stored text was written.
                        string record_time_str = record_time.ToString("yyyy-MM-dd HH:mm:ss");
                        string active;
                        if (bool.TryParse(r["active"].ToString(), out bool active_bool_temp))
                        {
                            active = active_bool_temp ? "1" : "0";

                            // The digest joins the fields without separators in a fixed order:
                            // user, device, record time, reading, conditions, misc, std,
                            // sampleName, seriesName, active flag, verify. Any comparison must
                            // rebuild it in the same order.
                            string hash_datachk = Dep_AES_Encrypt.CalculateMD5Hash(
                                r["user"].ToString() + r["device"].ToString() + record_time_str +
                                r["reading"].ToString() + r["conditions"].ToString() + r["misc"].ToString() + r["std"].ToString() +
                                r["sampleName"].ToString() + r["seriesName"].ToString() + active +
                                r["verify"].ToString());

                            DateTime last_changed;
                            if (DateTime.TryParse(r["last_changed"].ToString(), out last_changed))
                            {
                                var verify = r["verify"].ToString();
                                return_items[verify] = new List<string>();
                                return_items[verify].Add(last_changed.ToString("yyyy-MM-dd HH:mm:ss"));
                                return_items[verify].Add(active);
                                return_items[verify].Add(hash_datachk);
                            }
                        }
                    }
                }
            }
            r.Close();

            return return_items;
        }

        /// <summary>
        /// Returns the current user's row with the given verify as a JSON array of ten strings, in
        /// the SELECT order device, recordTime, reading, std, sampleName, seriesName, active,
        /// verify, conditions, misc. Returns an empty string when there is no connection or no such
        /// row. Values stay encrypted as stored, and NULLs become empty strings.
        /// </summary>
        public static string RetrieveSyncPush(string vtoken)
        {
            Console.WriteLine("Getting rows to send to server");
            List<string> return_items = new List<string>();
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return string.Empty; }

            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand("SELECT device,recordTime,reading,std,sampleName,seriesName,active,verify,conditions,misc FROM sample WHERE user = @user AND verify = @verify", conn);
            s.Parameters.AddWithValue("@user", user_fallback);
            s.Parameters.AddWithValue("@verify", vtoken);

            SQLiteDataReader r = s.ExecuteReader();
            s.Dispose();

            if (r.HasRows)
            {
                r.Read();
                for (int i = 0; i < r.FieldCount; i++)
                {
                    return_items.Add(r.GetValue(i).ToString());
                }
            }
            r.Close();

            if (return_items.Count == 0) { return string.Empty; }

            return JsonConvert.SerializeObject(return_items);
        }

        /// <summary>
        /// Stamps the current user's lastSync with the present UTC time as yyyy-MM-dd HH:mm:ss.
        /// SQLite matches the name lastsync to lastSync without regard to case. Returns true only
        /// when exactly one user row was updated, and false when the user has no row.
        /// </summary>
        public static bool UpdateLastSyncTime()
        {
            Console.Write("Updating sync time...");
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }
            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand("UPDATE user SET lastsync = @lastsync WHERE user = @user", conn);
            s.Parameters.AddWithValue("@lastsync", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            s.Parameters.AddWithValue("@user", user_fallback);
            int rowAffected = s.ExecuteNonQuery();
            s.Dispose();
            Console.Write("Done\n");
            if (rowAffected == 1) { return true; }

            return false;
        }
        /// <summary>
        /// Stores sync_id in lastSync_ID for the current user, with the same one-row rule as
        /// UpdateLastSyncTime.
        /// </summary>
        public static bool UpdateLastSyncID(int sync_id)
        {
            Console.Write("Updating sync id...");
            if (conn == null || conn.State != System.Data.ConnectionState.Open) { return false; }
            string user_fallback = currentuser != null ? currentuser : local_user;
            SQLiteCommand s = new SQLiteCommand("UPDATE user SET lastsync_ID = @lastsync WHERE user = @user", conn);
            s.Parameters.AddWithValue("@lastsync", sync_id);
            s.Parameters.AddWithValue("@user", user_fallback);
            int rowAffected = s.ExecuteNonQuery();
            s.Dispose();
            Console.WriteLine("Done\n");
            if (rowAffected == 1) { return true; }

            return false;
        }
        //Suppoted functions for device port storing

        //Produces an empty string if invalid
        public static string Scramble_SSID(string input)
        {
            // For "ABCDEFGH", first_half_length is 4 and the halves swap to "EFGHABCD". Characters
            // 0, 2 and 3 are added around it, giving "ACEFGHABCDD", three longer than the input.
            if (input.Trim().Length < 4) { return ""; }//Too short!

            string scrambled = "";
            // For odd lengths the second half is the longer one: "ABCDE" splits at 2 into "AB" and
            // "CDE", giving the middle "CDEAB" and the result "ACCDEABD".
            int first_half_length = input.Length / 2;
            int second_half_length = input.Length - first_half_length;
            string middle_input = input.Substring(first_half_length, second_half_length) + input.Substring(0, first_half_length);
            scrambled = input.Substring(0, 1) + input.Substring(2, 1) + middle_input + input.Substring(3, 1);

            return scrambled;
        }
        //Produces an empty string if invalid
        public static string Unscramble_SSID(string input)
        {
            // Strips three leading and four trailing characters and returns the middle only if
            // those seven characters match set positions of it. The front must equal middle[2],
            // [1], [3] and the back middle[0], [2], [3], [1]. Example: "YXZWXYZWYZX" has front
            // YXZ, back WYZX and middle WXYZ, so it returns "WXYZ". A valid input therefore has at
            // least eleven characters.
            if (input.Trim().Length < 4) { return ""; }//Too short!

            string front_input = input.Substring(0, 3);
            string back_input = input.Substring(input.Length - 4, 4);
            string ssid_out = input.Substring(3, input.Length - 7);

            if (front_input[0] == ssid_out[2] && front_input[1] == ssid_out[1] && front_input[2] == ssid_out[3] && back_input[0] == ssid_out[0] && back_input[1] == ssid_out[2] && back_input[2] == ssid_out[3] && back_input[3] == ssid_out[1])
            {
                //Checksum match!
                return ssid_out;
            }
            //checksum mismatch, invalid
            return "";
        }

        //SQL Data Input validation
        private static bool ValidateLength(string column,string test)
        {
            // Returns false only when the text is longer than the size declared for that column in
            // DatabaseInitialize, and any unknown column name passes. conditions and misc are
            // TEXT, and a string can never exceed int.MaxValue, so those two always pass. A null
            // test throws when its Length is read.
            bool passed = true;
            switch (column)
            {
                case "user":
                    if (test.Length > 256) { passed = false; }
                    break;
                case "device":
                    if (test.Length > 256) { passed = false; }
                    break;
                case "reading":
                    if (test.Length > 1024) { passed = false; }
                    break;
                case "std":
                    if (test.Length > 1024) { passed = false; }
                    break;
                case "sampleName":
                    if (test.Length > 1024) { passed = false; }
                    break;
                case "seriesName":
                    if (test.Length > 1024) { passed = false; }
                    break;
                case "verify":
                    if (test.Length > 128) { passed = false; }
                    break;
                case "conditions":
                    if (test.Length > int.MaxValue) { passed = false; }
                    break;
                case "misc":
                    if (test.Length > int.MaxValue) { passed = false; }
                    break;
            }
            return passed;
        }
    }
}
