/*
 * Tests a command-line file encryptor end to end by launching the built executable under Mono and
 * checking the files it leaves behind. Each test instance gets its own temporary directory,
 * created when the instance is built and deleted recursively by Dispose. Source writes input files
 * there, Run passes arguments and returns captured standard output, and Decrypt reverses an output
 * file with DES-CBC. Decrypt's key is read from the program's own source and also serves as the
 * IV.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WelviRo.Tests;

// Runs the built WelviRo.exe under Mono, as the README's start command does.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Name of the folder above the test output folder, such as Debug in
    /// bin/Debug/&lt;framework&gt;, so the executable from the same build configuration is tested.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// The output folder sits four levels below the repository root
    /// (tests/bin/&lt;config&gt;/&lt;framework&gt;), so four parent steps reach the root.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Exe = Path.Combine(Root, "src/bin", Configuration, "net48/WelviRo.exe");
    /// <summary>
    /// Takes the first quoted value assigned to _KeyCoded in Program.cs, so tests follow the
    /// program's key without copying it.
    /// </summary>
    private static readonly byte[] Key = Encoding.ASCII.GetBytes(
        Regex.Match(File.ReadAllText(Path.Combine(Root, "src/Program.cs")), "_KeyCoded = \"(.*?)\"").Groups[1].Value);

    private readonly string dir = Directory.CreateTempSubdirectory("welviro").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private static string Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        // Lets Mono resolve the backslash paths the tests pass.
        start.Environment["MONO_IOMAP"] = "all";
        start.ArgumentList.Add(Exe);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading to the end before waiting keeps a full output pipe from blocking the child
        // forever.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private string Source(string name, string content)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    private static string Decrypt(string dpkg)
    {
        using var des = DES.Create();
        des.Key = Key;
        // Uses PKCS7 padding by default and throws if the file is not a valid ciphertext for this
        // key.
        return Encoding.UTF8.GetString(des.DecryptCbc(File.ReadAllBytes(dpkg), Key));
    }

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        Assert.StartsWith("Usages WelviRo.exe", Run());
    }

    [Fact]
    public void EncryptsEachMatchingFileInPlace()
    {
        // The long entry spans several 8-byte DES blocks and "3" needs padding, so both cases are
        // covered.
        string[] contents = { "first", "second file, longer than one block", "3" };
        for (int i = 0; i < contents.Length; i++) Source("f" + i + ".txt", contents[i]);
        Source("other.dat", "not matched");

        Run(dir + "\\*.txt");

        for (int i = 0; i < contents.Length; i++)
            Assert.Equal(contents[i], Decrypt(Path.Combine(dir, "f" + i + ".dpkg")));
        Assert.False(File.Exists(Path.Combine(dir, "other.dpkg")));
    }

    [Fact]
    public void WritesToNewDestinationAndReadsBareNameFromIt()
    {
        string dest = Path.Combine(dir, "out", "new");
        Source("a.txt", "to destination");

        // The destination does not exist yet, so the program must create both nested folders.
        Run("-d" + dest, dir + "\\a.txt");
        Assert.Equal("to destination", Decrypt(Path.Combine(dest, "a.dpkg")));

        File.WriteAllText(Path.Combine(dest, "b.txt"), "bare name");
        Run("-d" + dest, "b.txt");
        Assert.Equal("bare name", Decrypt(Path.Combine(dest, "b.dpkg")));
    }

    [Fact]
    public void RemoveSourcesDeletesEachSourceAfterWriting()
    {
        string source = Source("gone.txt", "removed");
        string unwritable = Source("kept.txt", "kept");
        // A folder named kept.dpkg blocks the output file, so kept.txt must survive while gone.txt
        // is still processed.
        Directory.CreateDirectory(Path.Combine(dir, "kept.dpkg"));

        Run("-remove-sources", dir + "\\kept.txt", dir + "\\gone.txt");

        Assert.True(File.Exists(unwritable));
        Assert.False(File.Exists(source));
        Assert.Equal("removed", Decrypt(Path.Combine(dir, "gone.dpkg")));

        // a.txt and a.xml both map to a.dpkg: one is encrypted and removed, the other kept
        Source("a.txt", "one");
        Source("a.xml", "two");
        Run("-remove-sources", dir + "\\a.*");
        bool txtKept = File.Exists(Path.Combine(dir, "a.txt"));
        // Exactly one of the two sources must remain.
        Assert.NotEqual(txtKept, File.Exists(Path.Combine(dir, "a.xml")));
        Assert.Equal(txtKept ? "two" : "one", Decrypt(Path.Combine(dir, "a.dpkg")));
    }

    [Fact]
    public void InputErrorsPrintTheirMessageAndWriteNothing()
    {
        Source("a.txt", "kept");

        Assert.Contains("No file(s) was(were) specified.", Run("-remove-sources"));
        Assert.Contains("has not a full path specified", Run("a.txt"));
        Assert.Contains("Invalid source directory specified", Run(dir + "\\missing\\a.txt"));
        // A bare -d with no path attached is rejected even though a file follows.
        Assert.Contains("Invalid destination directory specified.", Run("-d", dir + "\\a.txt"));
        // Searches recursively so no output can hide in a subfolder.
        Assert.Empty(Directory.GetFiles(dir, "*.dpkg", SearchOption.AllDirectories));
    }
}
