/*
 * Checks that a start without the server opens the main page bound to its view model and creates
 * the communicator, one settings row and the database file in the device's files folder.
 */
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_HlavniStrankaSInicializovanymModelem()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);

            Assert.IsType<MainPage>(oApp.Device.Page);
            Assert.IsType<MainViewModel>(oApp.Kontext);
            Assert.NotNull(oApp.Na(() => App.Comm));
            Assert.Equal(1, oApp.Na(() => SQLdatabase.Current.GetRecordsCountAsync<dbNastaveni>()));
            Assert.True(File.Exists(Path.Combine(oApp.DeviceDir, "files", Constants.cDatabaseFilename)));
        }
    }
}
