namespace MouseAssistant.Tests;

public class SmokeTests
{
    [Fact]
    public void AppSettingDefaults() => Assert.Equal(ReferenceSource.AppLanguage.en, new AppSettingReader.AppSetting().Language);
}
