/*
 * Runs the built program end to end against the local Blob service process and checks its exit
 * code, standard output and standard error. Each test calls runJob, which creates a temporary root
 * with the given subfolders, picks a free loopback port, and starts the service with the fixed
 * account and key. It waits for the service's first output line, then runs the program with that
 * account and the chosen key, passing the same endpoint in AZUREBDL_BLOB_ENDPOINT. A finally block
 * stops the service and deletes the root however the run ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;


namespace AzureBDL {
    public class ContainerListTests {

        const String accountName = "devstore";
        const String accountKey = "c2VjcmV0LWtleS1mb3ItdGVzdHM=";

        [Fact]
        public void listsEachFolderOfTheRootAsAContainerInOrder() {
            (int exitCode, String output, String error) = runJob(new[] { "photos", "logs" }, accountKey);
            Assert.Equal(0, exitCode);
            // The folders are created as photos, then logs. The expected output is in ordinal
            // order because the service sorts the names that way.
            Assert.Equal("logs\nphotos\n", output);
        }

        [Fact]
        public void printsNothingForAnAccountWithNoContainers() {
            (int exitCode, String output, String error) = runJob(new String[0], accountKey);
            Assert.Equal(0, exitCode);
            Assert.Equal("", output);
        }

        [Fact]
        public void failsWithAnErrorLineForAWrongOrMalformedKey() {
            // The first key is valid Base64 but differs from accountKey, so the signature cannot
            // match and the service answers 403. The second key cannot be decoded as Base64 at
            // all. Both cases must end with exit code 1, nothing on standard output and the same
            // single error line.
            foreach (String key in new[] { "d3Jvbmcta2V5", "not base64!" }) {
                (int exitCode, String output, String error) = runJob(new[] { "photos" }, key);
                Assert.Equal(1, exitCode);
                Assert.Equal("", output);
                Assert.Equal("error: the container list could not be read\n", error);
            }
        }


        //********************************************************
        //  メソッド名　：runJob
        //  メソッド説明：スタンドインを起動し、プログラムを実行
        //  引数　　　　：folders ルートフォルダのサブフォルダ
        //  　　　　　　　key     プログラムに渡すアカウントキー
        //  戻り値　　　：終了コード、標準出力、標準エラー
        //********************************************************
        static (int, String, String) runJob(String[] folders, String key) {
            String root = Directory.CreateTempSubdirectory().FullName;
            foreach (String folder in folders) {
                Directory.CreateDirectory(Path.Combine(root, folder));
            }
            // Binding to port 0 makes the system choose a free loopback port. The listener is
            // stopped straight away so that the service can take that port.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            String endpoint = String.Format("http://127.0.0.1:{0}/", port);
            using (Process standIn = startDotnet(endpoint, "BlobService.dll", port.ToString(), accountName, accountKey, root)) {
                try {
                    // The service writes its one line only after listener.Start, so this read
                    // blocks until requests can be accepted. Only then is the program launched.
                    standIn.StandardOutput.ReadLine();
                    using (Process program = startDotnet(endpoint, "AzureBDL.dll", accountName, key)) {
                        String output = program.StandardOutput.ReadToEnd();
                        String error = program.StandardError.ReadToEnd();
                        program.WaitForExit();
                        return (program.ExitCode, output, error);
                    }
                } finally {
                    // The service loops forever and never exits by itself, so it is killed here.
                    // Waiting for it to exit ensures the process has ended before its root folder
                    // is removed.
                    standIn.Kill();
                    standIn.WaitForExit();
                    Directory.Delete(root, true);
                }
            }
        }


        //********************************************************
        //  メソッド名　：startDotnet
        //  メソッド説明：ビルド済みプログラムの起動
        //  引数　　　　：endpoint AZUREBDL_BLOB_ENDPOINT の値
        //  　　　　　　　args     dll と引数
        //  戻り値　　　：起動したプロセス
        //********************************************************
        static Process startDotnet(String endpoint, params String[] args) {
            // Passing the arguments as a list keeps each string as one argument, so a root path
            // that contains spaces stays whole. Starting in AppContext.BaseDirectory lets dotnet
            // find both dlls by their bare names.
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", args) {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            startInfo.Environment["AZUREBDL_BLOB_ENDPOINT"] = endpoint;
            return Process.Start(startInfo);
        }
    }
}
