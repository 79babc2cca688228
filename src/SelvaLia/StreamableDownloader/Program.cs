/*
 * A console tool that logs into a video hosting API with a login name and password, lists that
 * account's videos and downloads each mp4 file. Main takes the credentials from arguments or
 * prompts and then starts Run on the thread pool. Run sends all its requests through one
 * CookieAwareWebClient, so the session cookie from the login response carries into the listing and
 * download requests. Each video gets a cleaned, unique file name and is skipped if a file with
 * that name already exists. Otherwise it downloads to a .part file, which is renamed once the
 * download completes.
 */
using Humanlights.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SelvaLia.StreamableDownloader
{
    class Program
    {
        public const string EmailArg = "-email";
        public const string PasswordArg = "-password";
        public const string OutputArg = "-output";

        static void Main(string[] args)
        {
            // A null or empty email or password, however obtained, triggers the prompts below.
            string email = CommandLineEx.GetArgumentResult(EmailArg, null);
            string password = CommandLineEx.GetArgumentResult(PasswordArg, null);
            string outputFolder = CommandLineEx.GetArgumentResult(OutputArg, "Output");

            Console.WriteLine("STREAMABLE DOWNLOADER by Jane Doe");


            if (string.IsNullOrEmpty(email))
            {
                Console.WriteLine("Email/Username:");
                email = Console.ReadLine();
            }

            if (string.IsNullOrEmpty(password))
            {
                Console.WriteLine("Password:");

                // Reads keys without echoing them and prints one star per character. Backspace
                // drops the last character and erases a star with "\b \b", but does nothing on an
                // empty password. Enter ends input.
                while (true)
                {
                    var key = Console.ReadKey(true);

                    if (key.Key != ConsoleKey.Backspace && key.Key != ConsoleKey.Enter)
                    {
                        password += key.KeyChar;
                        Console.Write("*");
                    }
                    else
                    {
                        if (key.Key == ConsoleKey.Backspace && !string.IsNullOrEmpty(password))
                        {
                            password = password.Substring(0, password.Length - 1);
                            Console.Write("\b \b");
                        }
                        else if (key.Key == ConsoleKey.Enter)
                        {
                            break;
                        }
                    }
                }
            }

            // Run is started without being awaited. The Console.ReadLine below keeps Main, and so
            // the process, alive while it runs, and pressing Enter ends the process even
            // mid-download. Exceptions from Run are printed here, not rethrown.
            Task.Run(async () => {
                try
                {
                    await Run(email, password, outputFolder);
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"Error: {exception.Message}");
                }
            });
            
            Console.ReadLine();
        }

        public static async Task Run(string emailOrUsername, string plainPassword, string outputFolder)
        {
            // Files land in a subfolder named after the login, for example Output/user1 with the
            // default -output and login user1. An environment variable can override the API base;
            // otherwise the built-in host is used.
            string folder = outputFolder + "/" + emailOrUsername;
            string api = Environment.GetEnvironmentVariable("STREAMABLE_API") ?? "https://ajax.streamable.com";

            Console.WriteLine();

            OsEx.Folder.Create(folder, false);

            // A single client serves every request so that its CookieContainer keeps the login
            // session. Setting Proxy to null bypasses any system proxy.
            using (var client = new CookieAwareWebClient())
            {
                client.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2228.0 Safari/537.36");
                client.Headers.Add("set-cookie", $"user_name={emailOrUsername}; Domain=.streamable.com; Expires=Wed, 24-Apr-2030 17:42:15 GMT; Max-Age=315360000; Secure; Path=/");
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Proxy = null;

                Console.WriteLine("Logging in...");

                string loginData = new JObject { ["username"] = emailOrUsername, ["password"] = plainPassword }.ToString(Formatting.None);
                string loginResult = await client.UploadStringTaskAsync($"{api}/check", loginData);
                var loginJson = JsonConvert.DeserializeObject<JObject>(loginResult);

                // A non-empty error field means the login failed; the method then waits for Enter
                // and returns without downloading anything.
                if (!string.IsNullOrEmpty(loginJson["error"]?.ToString()))
                {
                    Console.WriteLine($"Couldn't authenticate: {loginJson["message"]}");
                    Console.ReadLine();
                    return;
                }

                Console.WriteLine("Logged in.");
                Console.WriteLine();

                // Makes a single request for page 1 with a count of 10000, sorted newest first.
                var data = await client.DownloadStringTaskAsync($"{api}/videos?sort=date_added&sortd=DESC&count=10000&page=1");

                var json = JsonConvert.DeserializeObject<JObject>(data);

                var videos = json["videos"] as JArray;

                int total = videos.Count;
                Console.WriteLine($"Found {total} {StringEx.Plural(total, "video", "videos")}.");

                int currentVideo = 0;
                // Case-insensitive, so names that differ only in case count as the same file.
                var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var video in videos)
                {
                    currentVideo++;

                    var mp4 = video["files"]["mp4"];
                    // The url field is scheme-relative, so https: is prefixed to make it an
                    // absolute address.
                    string url = $"https:{mp4["url"]}";
                    // Titles already ending in .mp4 or .flv keep their name and others get .mp4
                    // appended. An empty title is replaced on the next line by 10 random
                    // characters plus .mp4.
                    string fileName = (video["title"].ToString().EndsWith(".mp4") || video["title"].ToString().EndsWith(".flv")) ? video["title"].ToString() : $"{video["title"]}.mp4";
                    if (string.IsNullOrEmpty(video["title"].ToString())) fileName = RandomEx.GetRandomString(10) + ".mp4";

                    // Removes or replaces characters that are not allowed in Windows file names.
                    // For example, the title a/b: c? becomes a/b: c?.mp4 above and then a - b
                    // c..mp4 here.
                    fileName = fileName
                        .Replace("\\", " - ")
                        .Replace("/", " - ")
                        .Replace(":", "")
                        .Replace("?", ".")
                        .Replace("\"", "")
                        .Replace("*", "")
                        .Replace("<", "")
                        .Replace(">", "")
                        .Replace("|", "-");

                    // A name already taken in this run gets a number, e.g. a second "clip" becomes
                    // "clip (2).mp4".
                    string name = fileName;
                    for (int copy = 2; !fileNames.Add(fileName); copy++)
                    {
                        fileName = $"{Path.GetFileNameWithoutExtension(name)} ({copy}){Path.GetExtension(name)}";
                    }


                    // The check looks only for the final name, so a video whose earlier download
                    // stopped at its .part file is downloaded again.
                    if (OsEx.File.Exists(folder + "/" + fileName))
                    {
                        Console.WriteLine($"Skipped video, already exists - {currentVideo}/{total} ({MathEx.Percentage(currentVideo, total, 100f):0.00}%)...");

                        // Prints the audio channels, bitrate, dimensions, frame rate, duration,
                        // size and file name, tab-separated; the same line follows the downloading
                        // message below.
                        Console.WriteLine($"    {mp4["audio_channels"]} Audio Channels\t\t{mp4["bitrate"]} bit/s\t\t{mp4["width"]}x{mp4["height"]}/{mp4["framerate"]}fps\t\t{TimeEx.Format(StringEx.ToDecimal(mp4["duration"].ToString(), decimal.Zero), true, false)}\t\t{ByteEx.Format(StringEx.ToLong(mp4["size"].ToString(), 0L), ByteEx.ByteTypes.Auto, true, "0.0", "{0} {1}").ToUpper()}\t\t\"{fileName}\"");
                        continue;
                    }

                    Console.WriteLine($"Downloading video {currentVideo}/{total} ({MathEx.Percentage(currentVideo, total, 100f):0.00}%)...");

                    
                    Console.WriteLine($"    {mp4["audio_channels"]} Audio Channels\t\t{mp4["bitrate"]} bit/s\t\t{mp4["width"]}x{mp4["height"]}/{mp4["framerate"]}fps\t\t{TimeEx.Format(StringEx.ToDecimal(mp4["duration"].ToString(), decimal.Zero), true, false)}\t\t{ByteEx.Format(StringEx.ToLong(mp4["size"].ToString(), 0L), ByteEx.ByteTypes.Auto, true, "0.0", "{0} {1}").ToUpper()}\t\t\"{fileName}\"");

                    
                    // Videos download one at a time, each awaited before the next starts. A video
                    // takes its name only once whole.
                    await client.DownloadFileTaskAsync(url, folder + "/" + fileName + ".part");
                    // The rename runs only after the await completes. A failed download throws out
                    // of Run, which leaves the .part file behind and stops the remaining videos.
                    File.Move(folder + "/" + fileName + ".part", folder + "/" + fileName);
                }

                Console.WriteLine("Done.");
            }
        }
    }
}
