using System;
using Pelreto.Shared.ErrorHandling;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
  /// <summary>
  /// The program's string table (Properties/Resources.resx) as the program reads it.
  /// </summary>
  public class StartResourcesTests
  {
    [Fact]
    public void HResultText_ComesFromTheStringTable()
    {
      string text = BakExApplication.GetHResultText(HResults.E_FAIL);

      Assert.Equal("Error 0x80004005 (E_FAIL): Unspecified failure.", text);
    }

    [Fact]
    public void EveryHResult_HasItsText()
    {
      foreach (HResults hr in Enum.GetValues(typeof(HResults)))
      {
        string key = "App_HRESULT_" + hr;
        Assert.False(string.IsNullOrWhiteSpace(Properties.Resources.ResourceManager.GetString(key)), key);
      }
    }

    [Fact]
    public void LoadedText_HasTheAppNameTemplatesExpanded()
    {
      string text = BakExApplication.GetLocStr("App_SysTrayOpenApp");

      Assert.Equal("Open " + BakExAppBuild.ProductNameWithLevel, text);
    }

    [Fact]
    public void LoadedText_IsFilledWithItsArguments()
    {
      string text = BakExApplication.GetLocStr("Page_Restore_errParentNotFolder", @"C:\Data");

      Assert.Equal("\"C:\\Data\" is not a folder.", text);
    }
  }
}
