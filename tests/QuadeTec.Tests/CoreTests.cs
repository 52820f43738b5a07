using QuadeTec.Model;
using QuadeTecCommon;

namespace QuadeTec.Tests
{
    /// <summary> The core: the server protocol through MLComm and the SQLite database </summary>
    public class CoreTests
    {
        [Fact]
        public async Task MLComm_StahneStajeAZvirataStaje()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);

            var aStaje = await oComm.DownloadStajeAsync(MLTypZvirat.Kravy);
            var aKravy = await oComm.DownloadZvirataAsync("123456789", MLTypZvirat.Kravy);

            Assert.Contains(aStaje, x => x.cislo == 123456789);
            Assert.Equal(4, aKravy.Count);
            Assert.Contains(aKravy, x => x.cislo == "CZ000412345911" && x.obojek == 1);
        }

        [Fact]
        public async Task MLComm_OdeslanaKontrolaSeVratiSHlavickou()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);
            var dDatum = new DateTime(2026, 12, 1);
            var aData = new List<MLSberData> { new("CZ000412345911", 1234, 12.5, 0, 0, null, dDatum, null, null, 1, null, null) };

            await oComm.SendKUDataAsync("123456789", dDatum, 2, 6, "B1234;B5678", aData, MLTypZvirat.Kravy);
            var aSeznam = await oComm.DownloadKUListAsync("123456789", MLTypZvirat.Kravy);
            var oKontrola = await oComm.DownloadKUAsync("123456789", dDatum, MLTypZvirat.Kravy);

            Assert.Equal([dDatum], aSeznam);
            Assert.Equal("2", oKontrola.Item1[MLComm.cNodeAttrDenniDoba]);
            Assert.Equal("6", oKontrola.Item1[MLComm.cNodeAttrInterval]);
            Assert.Equal("B1234;B5678", oKontrola.Item1[MLComm.cNodeAttrBedny]);
            Assert.Equal(12.5, Assert.Single(oKontrola.Item2).nadoj);
        }

        [Fact]
        public async Task MLComm_ChybyServeru()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);

            var oNoData = await Assert.ThrowsAsync<MLException>(() => oComm.DownloadKUListAsync("123456789", MLTypZvirat.Kravy));
            var oOdmitnuto = await Assert.ThrowsAsync<MLException>(() => oComm.DownloadZvirataAsync("x", MLTypZvirat.Kravy));

            Assert.Equal(MLExceptionType.Result_NoData, oNoData.ErrCode);
            Assert.Equal(MLExceptionType.Comm_StatusError, oOdmitnuto.ErrCode);
        }
    }
}
