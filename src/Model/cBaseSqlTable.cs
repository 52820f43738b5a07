/*
 * Base for SQLite-mapped records, with an auto-increment ID and with delete and save passed to the
 * shared SQLdatabase.Current instance.
 */
using SQLite;
using System.Threading.Tasks;

namespace QuadeTec.Model
{
    public abstract class cBaseSqlTable
    {
        [PrimaryKey, AutoIncrement]
        public virtual long ID { get; set; }

        public virtual Task<bool> Delete()
        {
            return SQLdatabase.Current.DeleteRecordAsync(this);
        }

        public virtual Task<bool> SaveAsync(bool AForceNew = false)
        {
            return SQLdatabase.Current.SaveRecordAsync(this, JeNovy || AForceNew);
        }

        /// <summary>
        /// An ID of zero or below marks a record not yet stored.
        /// </summary>
        public virtual bool JeNovy => ID <= 0;

    }




}
