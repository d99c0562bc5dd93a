using System.IO;
using Xunit;

namespace QzDroid.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheMapPageOfflineAndLoadsTheL1sDefinitions()
		{
			using var app = new App();
			Assert.True(App.WaitFor(() => app.Main.QzNeoLocation.L1sInfo.IsInitialized == 2));
			string screen = app.Dump();
			Assert.Contains("Toolbar @toolBar title \"QzDroid\"", screen);
			Assert.Contains("TextView @textViewStatus \"Offline\"", screen);
			Assert.Contains("MapView @map", screen);
			Assert.DoesNotContain("toast:", screen);
			Assert.Null(app.Main.QzNeoLocation.L1sInfo.ConfigError);
			Assert.True(File.Exists(Path.Combine(App.Data, "files", "l1s", "l1s_match.asn")));
		}
	}
}
