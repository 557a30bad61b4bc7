using System;
using System.Resources;
using Pelreto.Shared.ErrorHandling;
using Xunit;

namespace Pelreto.BackupExpert.Tests
{
  /// <summary>
  /// The program's string table (Properties/Resources.resx) as the program reads it.
  /// </summary>
  public class StartResourcesTests
  {
    static readonly ResourceManager Table = Properties.Resources.ResourceManager;

    [Fact]
    public void EveryHResult_HasItsText()
    {
      foreach (HResults hr in Enum.GetValues(typeof(HResults)))
      {
        string key = "App_HRESULT_" + hr;
        Assert.False(string.IsNullOrWhiteSpace(Table.GetString(key)), key);
      }
    }

    [Fact]
    public void TableText_HasTheAppNameTemplatesExpanded()
    {
      string text = BakExAppBuild.FixAppString(Table.GetString("App_SysTrayOpenApp"), false);

      Assert.Equal("Open " + BakExAppBuild.ProductNameWithLevel, text);
    }
  }
}
