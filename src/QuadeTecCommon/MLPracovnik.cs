namespace QuadeTecCommon
{
    public class MLPracovnik
    {
        public int ID { get; set; }
        public string Jmeno { get; set; }
        public int? Opravnenka { get; set; }
        public int? CisloTechnika { get; set; }
        public bool PracovnikSvozu { get; set; }
        public string Telefon { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Relativní práva (iRelRole v db2)
        /// </summary>
        public int RelRole { get; set; } //prozatím 4 uskupení: admin (8), KoKo (4), VO (2), PSV (1)
        public bool Povolen { get; set; } //je-li atribut obchodního místa "Povoleno" zaškrtnut
        public bool OvceKozy { get; set; }
        /// <summary>
        /// A missing number counts as 999, so a worker with neither number set is treated as demo.
        /// </summary>
        public bool JeDemo => (Opravnenka ?? 999) == 999 && (CisloTechnika ?? 999) == 999 ;
    }
}
