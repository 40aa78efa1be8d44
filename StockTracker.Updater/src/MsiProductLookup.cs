using System.Runtime.InteropServices;

namespace StockTracker.Updater;

/// <summary>
/// Finds installed StockTracker versions through Windows Installer.
/// </summary>
internal sealed class MsiProductLookup
{
    /// <summary>
    /// The product name of the StockTracker installer; the installer publishes no upgrade code to
    /// this program, so products are matched by name.
    /// </summary>
    private const string ProductName = "StockTracker";

    private const int ErrorSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int ProductCodeLength = 38;

    /// <summary>
    /// Gets the highest installed StockTracker version.
    /// </summary>
    /// <returns>The highest installed version, or <see langword="null"/> when none is installed.</returns>
    public Version? GetHighestInstalledVersion()
    {
        Version? highest = null;
        var productCode = new char[ProductCodeLength + 1];
        // MsiEnumProducts returns a non-zero code (ERROR_NO_MORE_ITEMS) after the last product.
        for (uint index = 0; MsiEnumProducts(index, productCode) == ErrorSuccess; index++)
        {
            string code = new string(productCode, 0, ProductCodeLength);
            // InstalledProductName and VersionString exist only for installed, not advertised, products.
            if (string.Equals(GetProductInfo(code, "InstalledProductName"), ProductName, StringComparison.OrdinalIgnoreCase)
                && Version.TryParse(GetProductInfo(code, "VersionString"), out Version? version)
                && (highest == null || version > highest))
            {
                highest = version;
            }
        }

        return highest;
    }

    private static string? GetProductInfo(string productCode, string property)
    {
        uint length = 64;
        var buffer = new char[length];
        int result = MsiGetProductInfo(productCode, property, buffer, ref length);
        if (result == ErrorMoreData)
        {
            // The returned length excludes the terminating null.
            length++;
            buffer = new char[length];
            result = MsiGetProductInfo(productCode, property, buffer, ref length);
        }

        return result == ErrorSuccess ? new string(buffer, 0, (int)length) : null;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumProducts(uint productIndex, [Out] char[] productBuffer);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductInfo(string product, string property, [Out] char[] valueBuffer, ref uint valueLength);
}
