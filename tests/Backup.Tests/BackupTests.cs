/*
 * Runs the backup executable named by the assembly's "BackupExe" metadata under mono, as a child
 * process pointed at the S3 endpoint from S3Fixture, which xUnit shares across the class. It then
 * checks exit codes, printed output and restored trees. xUnit builds a new BackupTests for each
 * test, so each test gets its own temp folder and bucket. A typical test builds a tree under
 * temp/src with Tree, runs Backup and then Restore into temp/dst, and compares the two with
 * Listing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Backup.Tests
{
	/// <summary>
	/// The S3 stand-in: AWS_ENDPOINT_URL_S3 (http://127.0.0.1:5000 if unset) when something listens
	/// there, else a moto_server started here on a free port.
	/// </summary>
	public class S3Fixture : IDisposable
	{
		public readonly string Endpoint;
		readonly Process moto;

		public S3Fixture()
		{
			Endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") ?? "http://127.0.0.1:5000";
			if (Listening(new Uri(Endpoint)))
				return;

			// Binding port 0 lets the system choose a free port, which is read and then released
			// so that moto_server can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			Endpoint = "http://127.0.0.1:" + port;
			moto = Process.Start(new ProcessStartInfo("moto_server", "-H 127.0.0.1 -p " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			// Empty handlers with asynchronous reads keep both redirected pipes drained, so
			// moto_server never blocks on a full pipe.
			moto.OutputDataReceived += delegate { };
			moto.ErrorDataReceived += delegate { };
			moto.BeginOutputReadLine();
			moto.BeginErrorReadLine();
			// Polls for about 30 seconds of sleeps (300 × 100 ms), plus up to a second per connect
			// attempt.
			for (var i = 0; i < 300 && !Listening(new Uri(Endpoint)); i++)
				Thread.Sleep(100);
		}

		static bool Listening(Uri uri)
		{
			try
			{
				// A connection counts only if it completes within one second. Any exception, such
				// as a refused connection, gives false.
				using (var client = new TcpClient())
					return client.ConnectAsync(uri.Host, uri.Port).Wait(1000) && client.Connected;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Dispose()
		{
			// Only a server started by this fixture is killed. An endpoint that was already
			// listening is left running.
			if (moto != null && !moto.HasExited)
				moto.Kill();
		}
	}

	public class BackupTests : IClassFixture<S3Fixture>, IDisposable
	{
		/// <summary>
		/// Single throws if the "BackupExe" entry is missing or appears twice, so every test in the
		/// class then fails at type initialization.
		/// </summary>
		static readonly string Exe = typeof(BackupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackupExe").Value;

		readonly S3Fixture s3;
		readonly string temp = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Guid "N" formatting gives lowercase hex, which S3 bucket names need, e.g. "test-"
		/// followed by 16 hex digits.
		/// </summary>
		readonly string bucket = "test-" + Guid.NewGuid().ToString("N").Substring(0, 16);

		public BackupTests(S3Fixture s3)
		{
			this.s3 = s3;
		}

		public void Dispose()
		{
			if (Directory.Exists(temp))
				Directory.Delete(temp, true);
		}

		(int Code, string Output) Run(params string[] args)
		{
			// Each argument is wrapped in double quotes, so a path with spaces stays a single
			// argument.
			var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// The child reaches the fixture's endpoint, with the region taken from the environment
			// or defaulting to us-east-1.
			info.EnvironmentVariables["AWS_ENDPOINT_URL_S3"] = s3.Endpoint;
			info.EnvironmentVariables["AWS_REGION"] = Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1";

			using (var process = Process.Start(info))
			{
				// Stderr is read in the background while stdout is read to its end, so neither
				// pipe can fill and stall the child. The returned text is stdout followed by
				// stderr, not interleaved.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd() + error.Result;
				Assert.True(process.WaitForExit(120000), output);
				return (process.ExitCode, output);
			}
		}

		(int Code, string Output) Backup(string root, params string[] more) =>
			Run(new[] { "backup", "-a", "k", "-s", "s", "-b", bucket, "-r", root }.Concat(more).ToArray());

		(int Code, string Output) Restore(string root, params string[] more) =>
			Run(new[] { "restore", "-a", "k", "-s", "s", "-b", bucket, "-r", root }.Concat(more).ToArray());

		/// <summary>
		/// Each file holds "content of " plus its relative path, so same-named files in different
		/// folders, such as a.txt and other/a.txt, get different hashes.
		/// </summary>
		string Tree(params string[] files)
		{
			var root = Path.Combine(temp, "src");
			foreach (var file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
				File.WriteAllText(Path.Combine(root, file), "content of " + file);
			}
			return root;
		}

		/// <summary>
		/// Each entry is the path relative to root, still starting with the separator, then ":" and
		/// 64 uppercase hex digits of SHA-256. Entries are sorted ordinally, so two trees compare
		/// equal only if their paths and contents match.
		/// </summary>
		static string[] Listing(string root) =>
			Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => f.Substring(root.Length) + ":" + Hash(File.ReadAllBytes(f))).ToArray();

		static string Hash(byte[] bytes) => string.Concat(SHA256.Create().ComputeHash(bytes).Select(b => b.ToString("X2")));

		static void Ok((int Code, string Output) result) => Assert.True(result.Code == 0, result.Output);

		[Fact]
		public void RoundTripWithKeyThenSecondBackupUploadsOnlyTheSnapshot()
		{
			var src = Tree("a.txt", "sub/b.txt", "sub/deeper/c.txt", "other/a.txt");
			// Random bytes stay over 5 MiB after deflate, so this object goes up in parts.
			var big = new byte[6 * 1024 * 1024];
			// Seed 1 gives the same 6 MiB every run.
			new Random(1).NextBytes(big);
			File.WriteAllBytes(Path.Combine(src, "sub", "big.bin"), big);

			var first = Backup(src, "-k", "secret");
			Ok(first);
			Assert.Contains("Uploading big.bin (2/2)...", first.Output);
			Assert.Contains("Total files: 5", first.Output);

			var second = Backup(src, "-k", "secret");
			Ok(second);
			// The test expects a second backup of unchanged files to upload only the 64-byte
			// snapshot.
			Assert.Contains("Data uploaded: 64 bytes", second.Output);

			var dst = Path.Combine(temp, "dst");
			Ok(Restore(dst, "-k", "secret"));
			Assert.Equal(Listing(src), Listing(dst));
		}

		[Fact]
		public void RoundTripWithoutKey()
		{
			var src = Tree("a.txt", "sub/b.txt", "sub/deeper/c.txt");
			Ok(Backup(src));

			var dst = Path.Combine(temp, "dst");
			Ok(Restore(dst));
			Assert.Equal(Listing(src), Listing(dst));
		}

		[Fact]
		public void FiltersLeaveOutExcludedPaths()
		{
			// A filter names a file or a folder: "skip" leaves out skip/ but not its sibling skip2/.
			var src = Tree("a.txt", "skip/b.txt", "skip2/d.txt", "log.txt", "sub/c.txt");
			Ok(Backup(src, "-x", "skip", "-x", "log.txt"));

			var dst = Path.Combine(temp, "dst");
			// log.txt and skip/ were left out at backup, and sub/ is left out at restore, so only
			// a.txt and skip2/d.txt arrive.
			Ok(Restore(dst, "-x", "sub"));
			Assert.Equal(new[] { "/a.txt", "/skip2/d.txt" }, Listing(dst).Select(f => f.Split(':')[0]));
		}

		[Fact]
		public void IncrementalRestoreSkipsUnchangedFiles()
		{
			var src = Tree("a.txt", "sub/b.txt", "sub/c.txt");
			Ok(Backup(src));
			var dst = Path.Combine(temp, "dst");
			Ok(Restore(dst));

			// One file is changed and another deleted, so the incremental restore must rewrite
			// both while leaving a.txt untouched.
			File.WriteAllText(Path.Combine(dst, "sub", "b.txt"), "changed");
			File.Delete(Path.Combine(dst, "sub", "c.txt"));
			var result = Restore(dst, "--incremental");
			Ok(result);
			Assert.DoesNotContain("Restoring a.txt", result.Output);
			Assert.Contains("Restoring sub/b.txt", result.Output);
			Assert.Contains("Restoring sub/c.txt", result.Output);
			Assert.Equal(Listing(src), Listing(dst));
		}

		[Fact]
		public void RestoreIntoNonEmptyFolderRefuses()
		{
			var dst = Tree("existing.txt");
			var result = Restore(dst);
			Assert.NotEqual(0, result.Code);
			Assert.Contains("is not empty", result.Output);
		}

		[Fact]
		public void MissingBucketRefuses()
		{
			// "-b" is left out on purpose.
			var result = Run("backup", "-a", "k", "-s", "s", "-r", Tree("a.txt"));
			Assert.NotEqual(0, result.Code);
			Assert.Contains("AWSBucket is unspecified", result.Output);
		}

		[Fact]
		public void TamperedObjectGivesHashMismatch()
		{
			var src = Tree("a.txt");
			Ok(Backup(src));

			// Without a key objects are plain deflate, so this is a well-formed object whose
			// content no longer matches its name.
			var body = new MemoryStream();
			// leaveOpen keeps body usable once disposing the deflate stream has flushed the
			// compressed bytes into it.
			using (var deflate = new DeflateStream(body, CompressionMode.Compress, true))
				deflate.Write(Encoding.UTF8.GetBytes("tampered"), 0, 8);
			// The object is named by the SHA-256 of the file's original content, in uppercase hex,
			// and is overwritten under that same path-style key.
			var hash = Hash(File.ReadAllBytes(Path.Combine(src, "a.txt")));
			using (var web = new WebClient())
			{
				// moto checks no signature, but refuses a request without one.
				web.Headers[HttpRequestHeader.Authorization] = "AWS4-HMAC-SHA256 Credential=k/20200101/us-east-1/s3/aws4_request, SignedHeaders=host, Signature=0";
				web.UploadData(string.Format("{0}/{1}/Objects/{2}", s3.Endpoint, bucket, hash), "PUT", body.ToArray());
			}

			var result = Restore(Path.Combine(temp, "dst"));
			Assert.NotEqual(0, result.Code);
			Assert.Contains("Hash mismatch for file", result.Output);
		}

		[Fact]
		public void AtFileArgumentsAreExpanded()
		{
			var src = Tree("with space/a.txt");
			var args = Path.Combine(temp, "args.txt");
			// The file mixes a tab, a quoted path containing a space and a trailing newline, and
			// is passed to the program as a single "@" argument.
			File.WriteAllText(args, string.Format("backup -a k -s s\t-b {0} -r \"{1}\"\n", bucket, Path.Combine(src, "with space")));
			Ok(Run("@" + args));

			var dst = Path.Combine(temp, "dst");
			Ok(Restore(dst));
			// The root backed up was the "with space" folder, so the restore is compared against
			// that folder alone.
			Assert.Equal(Listing(Path.Combine(src, "with space")), Listing(dst));
		}
	}
}
