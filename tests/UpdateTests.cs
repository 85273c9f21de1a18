/*
 * The update jobs against the stand-in server: installing a build without a window, reusing files
 * across versions with the rollback build kept, the launcher entry, and the start of the installed
 * game; then the failures that end an update with their exit codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Deckwreck.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Starts a server for the given build folder and version plus any extra arguments, runs
        /// one update and requires a non-null result. The server is disposed before returning, but
        /// the Updater's counters stay readable by the caller.
        /// </summary>
        static Updater Update(TempRoot pub, string version, TempRoot app, string extra = "", bool allowSelfUpdate = false)
        {
            using (var server = new StubServer("--build \"" + pub.Dir + "\" --version " + version + extra))
            {
                var u = new Updater(server.Uri, app.Dir, app.Log, allowSelfUpdate, CancellationToken.None);
                Assert.NotNull(u.Run());
                return u;
            }
        }

        [Fact]
        public void HeadlessUpdateInstallsTheBuildAndLaterFindsItInstalled()
        {
            using (var pub = new TempRoot())
            using (var app = new TempRoot())
            {
                // Two files give a known total: 4 bytes of "game" plus 5000 bytes of data make the
                // 5004 checked in the progress lines below.
                pub.Put("game.exe", "game");
                pub.Put("data/a.bin", new string('a', 5000));
                using (var server = new StubServer("--build \"" + pub.Dir + "\" --version 5"))
                {
                    var o = new Options { ServerUri = server.Uri };
                    // Zero is the success exit code, and this runs with no window through the
                    // Options object alone.
                    Assert.Equal(0, Headless.Update(o, app.Dir, app.Log));
                    Assert.Equal(new string('a', 5000), File.ReadAllText(app["builds/5/data/a.bin"]));
                    // The first line is the current version and the second is the rollback
                    // version, empty here because nothing was installed before build 5.
                    Assert.Equal("5\r\n\r\n", File.ReadAllText(app["installed.txt"]));
                    // The manifest saved beside the build folder records both published files.
                    Assert.Equal(2, Manifest.TryLoad(app["builds/5.json"]).Files.Count);
                    Assert.Contains("progress: 0 / 5004 bytes", app.LogText);
                    Assert.Contains("progress: 5004 / 5004 bytes", app.LogText);

                    // A second run with the same version finds the build already present and still
                    // ends with code zero.
                    Assert.Equal(0, Headless.Update(o, app.Dir, app.Log));
                    Assert.Contains("build 5 already installed", app.LogText);
                }
            }
        }

        [Fact]
        public void NewVersionsReuseFilesAndKeepOneRollbackBuild()
        {
            using (var pub = new TempRoot())
            using (var app = new TempRoot())
            {
                pub.Put("game.exe", "one");
                pub.Put("data/a.bin", "shared");
                // Build 5 is installed first so that build 6 has files to reuse.
                Update(pub, "5", app);
                pub.Put("game.exe", "two");
                var u = Update(pub, "6", app);
                // Only game.exe changed, so data/a.bin ("shared") is reused and one file is
                // downloaded.
                Assert.Equal(1, u.Reused);
                Assert.Equal(1, u.Downloaded);
                // Build 6 becomes current, and build 5 is kept as rollback with its own old
                // game.exe.
                Assert.Equal("6\r\n5\r\n", File.ReadAllText(app["installed.txt"]));
                Assert.Equal("one", File.ReadAllText(app["builds/5/game.exe"]));

                pub.Put("game.exe", "three");
                Update(pub, "7", app);
                // Installing 7 shifts 6 into the rollback slot. Build 5's folder and its manifest
                // are removed, so at most two builds stay on disk.
                Assert.Equal("7\r\n6\r\n", File.ReadAllText(app["installed.txt"]));
                Assert.True(Directory.Exists(app["builds/6"]));
                Assert.False(Directory.Exists(app["builds/5"]));
                Assert.False(File.Exists(app["builds/5.json"]));
            }
        }

        [Fact]
        public void LauncherEntryIsReadButNotSwappedAtOrBelowTheRunningVersion()
        {
            using (var pub = new TempRoot())
            using (var app = new TempRoot())
            using (var other = new TempRoot())
            {
                pub.Put("game.exe", "game");
                // The published launcher is the running one, so a wrong swap stops at its hash.
                string launcher = other["Deckwreck.exe"];
                // A copy of the running executable is published as the launcher.
                File.Copy(Program.ExePath, launcher);
                // Self-update is not allowed here, so a higher launcher version is only reported
                // in the log.
                Update(pub, "5", app, " --launcher \"" + launcher + "\" --launcher-version 3");
                Assert.Contains("launcher version 3 is available", app.LogText);

                // Per the test name, version 2 is at or below the running launcher. Even with
                // self-update allowed, no swap happens, and the check stops before any hash
                // comparison is logged.
                var u = Update(pub, "5", app, " --launcher \"" + launcher + "\" --launcher-version 2", true);
                Assert.False(u.SelfUpdated);
                Assert.DoesNotContain("launcher already matches", app.LogText);
            }
        }

        [Fact]
        public void PlayStartsTheInstalledGame()
        {
            using (var app = new TempRoot())
            using (var server = new StubServer("--build \"" + Repo.GameBuild + "\" --version 1"))
            {
                // The result is not asserted; the install is checked through ReadInstalled
                // instead.
                new Updater(server.Uri, app.Dir, app.Log, false, CancellationToken.None).Run();
                InstallInfo inst = Updater.ReadInstalled(app.Dir);
                // The executable path comes from the current build folder, builds/1.
                Assert.Equal(app["builds/1/Game.exe"], inst.ExePath);
                int port = Repo.FreePort();
                // The port is passed as the game's only argument, and the build folder is its
                // working directory.
                using (var game = Process.Start(new ProcessStartInfo(inst.ExePath, port.ToString()) { UseShellExecute = false, WorkingDirectory = inst.BuildDir }))
                {
                    // A ping echoed back shows the game is listening on that port. The finally
                    // block kills the process even when the assertion fails, so it cannot outlive
                    // the test.
                    try { Assert.Equal("ping", BridgeTests.Echo(port, "ping")); }
                    finally { game.Kill(); }
                }
            }
        }

        [Fact]
        public void DamagedDownloadEndsWithCode5AndLeavesNothing()
        {
            using (var pub = new TempRoot())
            using (var app = new TempRoot())
            {
                pub.Put("game.exe", "good");
                using (var server = new StubServer("--build \"" + pub.Dir + "\" --version 5"))
                {
                    // The server hashed the file at its start; the bytes it sends now differ.
                    pub.Put("game.exe", "bad!");
                    // The bytes sent no longer match the hash the server published, so the update
                    // throws.
                    var e = Assert.Throws<UpdateException>(() => new Updater(server.Uri, app.Dir, app.Log, false, CancellationToken.None).Run());
                    // A hash mismatch maps to the Verify exit code.
                    Assert.Equal(ExitCode.Verify, e.Code);
                    // No partial download files are left anywhere under the app folder.
                    Assert.Empty(Directory.GetFiles(app.Dir, "*.part", SearchOption.AllDirectories));
                    // Without installed.txt, no build is recorded as installed.
                    Assert.False(File.Exists(app["installed.txt"]));
                }
            }
        }

        [Fact]
        public void ServerFailuresEndWithTheirCodes()
        {
            using (var app = new TempRoot())
            {
                // A free port has no listener, so connecting fails with the Network code.
                var down = new Updater(new Uri("http://127.0.0.1:" + Repo.FreePort() + "/"), app.Dir, app.Log, false, CancellationToken.None);
                Assert.Equal(ExitCode.Network, Assert.Throws<UpdateException>(() => down.Run()).Code);

                // This file entry, with a size of 1, is the base that the cases below alter.
                string game = "{\"path\":\"game.exe\",\"sha256\":\"" + new string('0', 64) + "\",\"size\":1}";
                // The cases are: a path-like version, a manifest on another host, a file path that
                // climbs out of the build, and a manifest version (4) that differs from the
                // announced one (5).
                var cases = new[]
                {
                    new[] { "{\"version\":\"../x\",\"manifest\":\"m.json\"}", "" },
                    new[] { "{\"version\":\"5\",\"manifest\":\"http://elsewhere.invalid/m.json\"}", "" },
                    new[] { "{\"version\":\"5\",\"manifest\":\"m.json\"}", "{\"version\":\"5\",\"exe\":\"game.exe\",\"files\":[" + game.Replace("game.exe", "../x") + "]}" },
                    new[] { "{\"version\":\"5\",\"manifest\":\"m.json\"}", "{\"version\":\"4\",\"exe\":\"game.exe\",\"files\":[" + game + "]}" },
                };
                foreach (var c in cases)
                    using (var server = new FixedServer(new Dictionary<string, string> { { "/api/current", c[0] }, { "/m.json", c[1] } }))
                    {
                        var u = new Updater(server.Uri, app.Dir, app.Log, false, CancellationToken.None);
                        // Every case fails with BadData rather than a network or verify code.
                        Assert.Equal(ExitCode.BadData, Assert.Throws<UpdateException>(() => u.Run()).Code);
                    }
                // None of the rejected updates recorded an install.
                Assert.False(File.Exists(app["installed.txt"]));
            }
        }

        [Fact]
        public void ManifestAndJsonRefuseBadInput()
        {
            string file = "{\"path\":\"a\",\"sha256\":\"" + new string('0', 64) + "\",\"size\":1}";
            Assert.Single(Manifest.Parse("{\"version\":\"5\",\"exe\":\"a\",\"files\":[" + file + "]}").Files);
            // The bad inputs are: text that is not JSON, an array instead of an object, a missing
            // files list, a ".." version, a hash starting with an uppercase letter, a size given
            // as a string, and a negative size.
            foreach (string bad in new[]
            {
                "not json", "[1]", "{\"version\":\"5\",\"exe\":\"a\"}",
                "{\"version\":\"..\",\"exe\":\"a\",\"files\":[" + file + "]}",
                "{\"version\":\"5\",\"exe\":\"a\",\"files\":[" + file.Replace("\"0", "\"A") + "]}",
                "{\"version\":\"5\",\"exe\":\"a\",\"files\":[" + file.Replace("1}", "\"1\"}") + "]}",
                "{\"version\":\"5\",\"exe\":\"a\",\"files\":[" + file.Replace("1}", "-1}") + "]}",
            })
                Assert.Equal(ExitCode.BadData, Assert.Throws<UpdateException>(() => Manifest.Parse(bad)).Code);
            // Any empty, dot-only or separator-containing version is refused, so a version cannot
            // name a path outside the builds folder.
            foreach (string v in new[] { null, "", ".", "..", "a/b", "a\\b" })
                Assert.False(Manifest.ValidVersion(v));
            // A missing file yields null instead of an exception.
            Assert.Null(Manifest.TryLoad(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
            // A JSON string is not an object, so TryObject returns null.
            Assert.Null(Json.TryObject("\"text\""));
            // 3000000000 is above int.MaxValue (2147483647), so Long must read the full 64-bit
            // value without truncating.
            Assert.Equal(3000000000L, Json.Long(Json.Object("{\"n\":3000000000}", "x"), "n"));
        }
    }
}
