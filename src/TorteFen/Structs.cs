/*
 * Pairs a numeric ID with a string IDS, where -1 marks a missing ID. IdIdsNazevPair adds nazev and
 * displays as "IDS - nazev".
 */
namespace TorteFen
{
    public class IdIdsPair
    {
        public long ID { get; set; }
        public string IDS { get; set; }

        public bool IsValid
		{
            get
			{
                // Valid when either part is present: ID 0 with a null IDS is valid, but ID -1 with
                // a blank IDS is not.
                return (ID > -1) || !string.IsNullOrWhiteSpace(IDS);
            }
        }

        /// <summary>
        /// Leaves ID at 0, so a default instance already counts as valid.
        /// </summary>
        public IdIdsPair()
        {
        }

        public IdIdsPair(long ID, string IDS = null)
        {
            this.ID = ID;
            this.IDS = IDS;
        }

        /// <summary>
        /// Null, non-numeric or out-of-range text makes long.Parse throw, which stores -1.
        /// </summary>
        public IdIdsPair(string ID, string IDS = null)
        {
            try
            {
                this.ID = long.Parse(ID);
            }
            catch
            {
                this.ID = -1;
            }
            this.IDS = IDS;
        }

        public override string ToString()
        {
            return IDS;
        }
    }

    public class IdIdsNazevPair : IdIdsPair
    {
        public string nazev { get; set; }

        public IdIdsNazevPair()
        {
        }

        public IdIdsNazevPair(long ID, string IDS, string nazev) : base(ID, IDS)
        {
            this.nazev = nazev;
        }


        public IdIdsNazevPair(string ID, string IDS, string nazev) : base(ID, IDS)
        {
            this.nazev = nazev;
        }

        public override string ToString()
        {
            return IDS + " - " + nazev;
        }
    }
}
