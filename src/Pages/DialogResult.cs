namespace QuadeTec.Pages
{
    /// <summary>
    /// Uchovává výsledky výběru okna trojitého dialogu (ano/ne/uložit/storno)
    /// </summary>
    public enum DialogResult { Canceled, Ano, Ne, Treti }
}
