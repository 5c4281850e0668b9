using CaltaNo.Universal.Bindings.Settings;

namespace CaltaNo.Universal.Bindings.Tests
{
    public class SettingsStoreTests
    {
        [Fact]
        public void NoFileGivesDefaults()
        {
            var store = new SettingsStore("CaltaNoTest", Guid.NewGuid().ToString("N"));
            var s = store.LoadOrDefault(out var message);
            Assert.Equal("No previous settings found. Using defaults.", message);
            Assert.Empty(s.Bindings);
        }
    }
}
