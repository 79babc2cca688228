using SelvaLia.StreamableDownloader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

namespace StreamableDownloader.Tests
{
    /// <summary>
    /// The program's jobs, each run as its user runs it against the Streamable stand-in.
    /// </summary>
    public class JobTests : IClassFixture<StandIn>
    {
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "StreamableDownloader.dll");
        private readonly StandIn standIn;
        /// <summary>
        /// Created per instance, and xUnit builds one instance per test, so every test starts with
        /// an empty output folder.
        /// </summary>
        private readonly string output = Directory.CreateTempSubdirectory().FullName;

        public JobTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// The tests expect videos in a subfolder named after the signed-in user.
        /// </summary>
        private string Folder => Path.Combine(output, StandIn.User);

        private string Download(string program = null)
        {
            using var session = new Session("dotnet", standIn.Environment, program ?? Program, "-email", StandIn.User, "-password", StandIn.Password, "-output", output);
            session.WaitFor("Done.");
            // End presses Enter after Done., and the run counts only if the process exits within
            // ten seconds.
            Assert.True(session.End());
            return session.Output.ToString();
        }

        [Fact]
        public void DownloadSavesEveryVideoNewestFirstUnderRunsFileNames()
        {
            string text = Download();

            Assert.Contains("Found 5 videos.", text);
            // This is the second video. It has 1 audio channel and a duration of 3725.4 s, shown
            // as 1h 2m 5s. Its 1536 × 2 = 3072 bytes show as 3.0 KB, and its title a/b: c? is
            // saved as a - b c..mp4.
            Assert.Contains("1 Audio Channels\t\t800000 bit/s\t\t1280x720/30fps\t\t1h 2m 5s\t\t3.0 KB\t\t\"a - b c..mp4\"", text);
            // Collects each quoted name at the end of a line, in listing order, which is newest
            // first.
            string[] names = Regex.Matches(text, "\"(.*)\"\r?\n").Select(match => match.Groups[1].Value).ToArray();
            // The empty title gets a random ten-character name of letters and digits.
            Assert.Matches("^[A-Za-z0-9]{10}\\.mp4$", names[0]);
            // The remaining names show the title rules: intro.flv keeps its extension, clip gains
            // .mp4, and the second clip gets (2).
            Assert.Equal(new[] { "a - b c..mp4", "intro.flv", "clip.mp4", "clip (2).mp4" }, names.Skip(1));
            for (int i = 0; i < names.Length; i++)
            {
                Assert.Equal(standIn.Contents[i], File.ReadAllBytes(Path.Combine(Folder, names[i])));
            }
        }

        [Fact]
        public void SecondRunSkipsFilesAlreadyThere()
        {
            Download();
            string text = Download();

            // The empty title gets a new random name, so only the other four are skipped.
            Assert.Equal(4, Regex.Matches(text, "Skipped video, already exists - [0-9]/5").Count);
            // Five files from the first run plus one more randomly named file for the empty title
            // make six.
            Assert.Equal(6, Directory.GetFiles(Folder).Length);
        }

        [Fact]
        public void WrongPasswordShowsTheServicesMessageAndListsNothing()
        {
            using var session = new Session("dotnet", standIn.Environment, Program, "-email", StandIn.User, "-password", "wrong", "-output", output);

            Assert.Equal("Couldn't authenticate: The username or password you entered is incorrect.", session.WaitFor("Couldn't authenticate"));
            Assert.True(session.End());
            Assert.DoesNotContain("Found", session.Output.ToString());
            Assert.Empty(Directory.GetFiles(Folder));
        }

        [Fact]
        public void RequestThatFailsIsShown()
        {
            var environment = new Dictionary<string, string>(standIn.Environment) { ["STREAMABLE_API"] = standIn.Api + "/missing" };
            using var session = new Session("dotnet", environment, Program, "-email", StandIn.User, "-password", StandIn.Password, "-output", output);

            Assert.Equal("Error: The remote server returned an error: (404) Not Found.", session.WaitFor("Error: "));
            Assert.True(session.End());
        }

        [Fact]
        public void MissingFlagsAreAskedForAtTheTerminal()
        {
            // The script tool runs the program under a pseudo-terminal, so the prompts behave as
            // at a real console. -q quiets script, -f flushes its output, -e passes on the exit
            // code and -c gives the command; the typescript goes to /dev/null.
            using var session = new Session("script", standIn.Environment, "-qfec", $"dotnet '{Program}' -output '{output}'", "/dev/null");

            session.WaitFor("Email/Username:");
            // At a terminal, Enter arrives as \r.
            session.Type(StandIn.User + "\r");
            session.WaitFor("Password:");
            System.Threading.Thread.Sleep(500);
            session.Type("secrx\u007fet\r");
            session.WaitFor("Done.");

            // Five stars, then the deleted character erased as backspace, space, backspace, then
            // two stars for et.
            Assert.Contains("*****\b \b**", session.Output.ToString());
            // The folder is fresh, so each of the five videos is saved once.
            Assert.Equal(5, Directory.GetFiles(Folder).Length);
            // At the terminal Enter is \r, so End gets it instead of its \n default.
            Assert.True(session.End("\r"));
        }

        [Fact]
        public void ProgramRunsAloneFromItsOwnFiles()
        {
            // Only the program's own dll and runtimeconfig are copied, so the run fails if it
            // needs any other file from the build folder.
            string alone = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in new[] { "StreamableDownloader.dll", "StreamableDownloader.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(alone, file));
            }

            Download(Path.Combine(alone, "StreamableDownloader.dll"));

            Assert.Equal(5, Directory.GetFiles(Folder).Length);
        }

        [Fact]
        public void SignInCookiesGoWithTheListing()
        {
            string expected = X509CertificateLoader.LoadCertificateFromFile(standIn.Certificate).Thumbprint;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == expected;
            string listing = $"{standIn.Api}/videos?sort=date_added&sortd=DESC&count=10&page=1";

            // This client must keep the session cookie from /check and send it with the listing
            // request.
            using var client = new CookieAwareWebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.UploadString($"{standIn.Api}/check", $"{{\"username\":\"{StandIn.User}\",\"password\":\"{StandIn.Password}\"}}");

            Assert.Contains("intro.flv", client.DownloadString(listing));
            var refused = Assert.Throws<WebException>(() => new WebClient().DownloadString(listing));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
        }
    }
}
