/*
 * The vendor code is read from application settings, so each case writes a temporary config file
 * with or without the key. It then creates an AppDomain on that config, runs RunJobs there through
 * DoCallBack and reads the picture path back through domain data. Environment variables are
 * process-wide, so the path and driver variables set inside the domain are checked from the outer
 * one. Test parallelisation is disabled for the assembly because all these tests change shared
 * process state.
 */
using System;
using System.IO;
using NetBox.Console6.SupportCommunications.ReaderDevice.Reader;
using Xunit;
using static ReaderSupport.ReaderHelper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The vendor code comes from the application's settings, which a process reads once, so each case
/// runs in an application domain of its own whose configuration file holds the code (or none).
/// </summary>
public class VendorSettingTests
{
    static readonly string VendorKey = DecodeUnicodeBase64("UwBlAGMAbwBuAGQASQBEAFIAZQBhAGQAZQByAEYAYQBjAHQAbwByAHkAQwBvAGQAZQA=");
    /// <summary>
    /// These names are internal so that ReaderJobsTests can check the same variables.
    /// </summary>
    internal static readonly string PathVariable = DecodeUnicodeBase64("cABhAHQAaAA=");
    internal static readonly string DriverVariable = DecodeUnicodeBase64("YwBvAG4AcwBvAGwAZQBfAHIAZQBhAGQAZQByAGQAcgBpAHYAZQByAF8AcABhAHQAaAA=");

    static void RunJobs()
    {
        var reader = new SencondIDReader_Compatible();
        reader.SetDLLImportPath();
        // A string passes between AppDomains by value, so the outer domain can read it after the
        // callback.
        AppDomain.CurrentDomain.SetData("picture", reader.GetRidPictureDirect());
    }

    /// <summary>Runs the reader's path jobs with the given vendor code; returns the picture path.</summary>
    static string RunWithVendor(string code)
    {
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
        // A null code writes an empty appSettings section, which covers the case where the key is
        // absent.
        string setting = code == null ? "" : "<add key=\"" + VendorKey + "\" value=\"" + code + "\" />";
        File.WriteAllText(config, "<configuration><appSettings>" + setting + "</appSettings></configuration>");
        // The same ApplicationBase keeps the domain loading the same assemblies, and the picture
        // path is expected under this same base directory.
        AppDomain domain = AppDomain.CreateDomain("vendor", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            domain.DoCallBack(RunJobs);
            return (string)domain.GetData("picture");
        }
        finally
        {
            // Unloading the domain and deleting the config happen even when the callback throws.
            AppDomain.Unload(domain);
            File.Delete(config);
        }
    }

    [Theory]
    [InlineData(null, "egBwAC4AYgBtAHAA", "cwBoAGUAbgBzAGkA")]
    [InlineData("1", "eAB4AHgALgBiAG0AcAA=", "eABpAGcAYQBuAA==")]
    public void VendorPicturePathAndDriverFolder(string code, string pictureLiteral, string driverLiteral)
    {
        // The result is expected to be the driver folder joined before this old value, and the
        // finally block restores the value for the next case.
        string oldPath = Environment.GetEnvironmentVariable(PathVariable);
        try
        {
            string picture = RunWithVendor(code);

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Assert.Equal(Path.Combine(baseDir, DecodeUnicodeBase64(pictureLiteral)), picture);
            string driverDir = baseDir + DecodeUnicodeBase64("ZAByAGkAdgBlAHIAXABjAGEAcgBkAHIAZQBhAGQAZQByAFwA") + DecodeUnicodeBase64(driverLiteral);
            Assert.Equal(driverDir + DecodeUnicodeBase64("OwA=") + oldPath, Environment.GetEnvironmentVariable(PathVariable));
            Assert.Equal(driverDir, Environment.GetEnvironmentVariable(DriverVariable));
        }
        finally
        {
            Environment.SetEnvironmentVariable(PathVariable, oldPath);
        }
    }
}
