/*
 * Maps a Kontrola table row tied to RefStaj and optionally to RefSpojenaStaj, holding its date, a
 * closed flag and a set of codes kept as one ';'-separated string in Bedny.
 */
using TorteFen;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadeTec.Model
{
    [Table("Kontrola")]
    public class dbKontrola : cBaseSqlTable
    {
        [Indexed]
        public long RefStaj { get; set; } 

        // spojena kontrola na druhou stajovou verzi

        [Indexed]
        public long? RefSpojenaStaj { get; set; }
        public bool JeSpojenaStaj { get; set; }

        /// <summary> Vychozi denni doba, ot/den  (od dat >= 30.9.22) </summary>
        public int DenniDoba { get; set; } = -1;
        /// <summary> Vychozi interval doji v hod </summary>
        public int Interval { get; set; } = -1;

        public DateTime? DatumKontroly { get; set; }
        public bool Uzavreno { get; set; }
        /// <summary>  ruzene kody beden  (od dat >= 30.9.22) </summary>
        public string? Bedny { get; set; }
        /// <summary>
        /// Builds a fresh list on every read, so "A;B" gives [A, B] and an empty Bedny gives an
        /// empty list; edits to that list matter only once joined back into Bedny.
        /// </summary>
        [Ignore, JsonIgnore]
        public List<string>? SeznamBeden => Bedny.ToStringDef("") != "" ? Bedny.ToStringDef("").Split(';').ToList() : new();

        public bool JeStaraKontrola { get; set; } = false;

        /// <summary>
        /// Skips null and codes already present; adding C to "A;B" stores "A;B;C".
        /// </summary>
        public void PridatBednu(string AKod)
        {
            if (AKod != null && !SeznamBeden!.Contains(AKod))
            {
                var sb = SeznamBeden!;
                sb.Add(AKod);
                Bedny = sb.JoinToString(";");
            }
        }

        /// <summary>
        /// The guard tests the joined text, so a code that is only part of another passes it;
        /// Remove then finds nothing and Bedny is rewritten as it was.
        /// </summary>
        public void SmazatBednu(string AKod)
        {
            if (AKod != null && Bedny.ToStringDef("").Contains(AKod))
            {
                var sb = SeznamBeden!;
                sb.Remove(AKod);
                Bedny = sb.JoinToString(";");
            }
        }


    }
}
