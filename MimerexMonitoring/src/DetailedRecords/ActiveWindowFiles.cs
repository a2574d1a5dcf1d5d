/*
 * Enumerates the window data files that pass an optional day range, person and computer filter,
 * and loads a file's rows only when they are first asked for. ActiveWindowFiles just keeps the
 * filter. Each GetEnumerator call makes a new enumerator, which lists every file through a
 * server-mode adapter when it is built. MoveNext skips the files outside the filter, and Current
 * reads the file into a new DataTableDescr on its first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Mimerex.Monitoring.DetailedRecords
{
    /// <summary>
    /// Koleckce adresaru s SQL souborem, ktery maji dany filtr
    /// </summary>
    public class ActiveWindowFiles : IEnumerable
    {
        private DateTime? _fromDay;
        private DateTime? _toDay;
        private int? _person;
        private int? _computer;

        /// <summary>
        /// Pairs one file's loaded rows with that file's computer, person and day.
        /// </summary>
        public class DataTableDescr
        {
            public DataTable Table;
            private DataFile _file = null;
            /// <summary>
            /// These throw only when the descriptor was built with a null file.
            /// </summary>
            public int Computer { get { if (_file == null) throw new InvalidOperationException(); return _file.Computer; } }
            public int Person { get { if (_file == null) throw new InvalidOperationException(); return _file.Person; } }
            public DateTime Day { get { if (_file == null) throw new InvalidOperationException(); return _file.Day; } }
            public DataTableDescr(DataFile file)
            {
                this.Table = new DataTable();
                this._file = file;
            }
        }

        public ActiveWindowFiles(DateTime? fromDay, DateTime? toDay, int? person, int? computer)
        {
            this._fromDay = fromDay;
            this._toDay = toDay;
            this._person = person;
            this._computer = computer;
        }

        public IEnumerator GetEnumerator()
        {
            return new ActiveWindowFilesEnumerator(_fromDay, _toDay, _person, _computer);
        }
    }

    internal class ActiveWindowFilesEnumerator : IEnumerator<ActiveWindowFiles.DataTableDescr>
    {
        ActiveWindowFiles.DataTableDescr _current;
        DataFile[] _files;
        int _currentIdx = -1;
        long _filesCount;
        ActiveWindowDataAdapter _adapter;
        DateTime? _fromDay;
        DateTime? _toDay;
        int? _person;
        int? _computer;

        public ActiveWindowFilesEnumerator(DateTime? fromDay, DateTime? toDay, int? person, int? computer)
        {
            this._adapter = new ActiveWindowDataAdapter(true);
            this._fromDay = fromDay;
            this._toDay = toDay;
            this._person = person;
            this._computer = computer;
            // The file list is taken once here; Reset does not read it again, so files added later
            // are not seen.
            _files = _adapter.GetAllWindowFiles();
            _filesCount = _files.LongCount();
        }
        
        /// <summary>
        /// Throws before the first MoveNext and after the end; the file is read on the first get,
        /// and the same descriptor is returned until MoveNext moves on.
        /// </summary>
        public ActiveWindowFiles.DataTableDescr Current{
            get 
            {
                if (this._currentIdx < 0)
                    throw new InvalidOperationException();
                if (this._currentIdx >= this._filesCount)
                    throw new InvalidOperationException();
                if (this._current == null)
                {
                    this._current = new ActiveWindowFiles.DataTableDescr(this._files[this._currentIdx]);
                    _adapter.FillFromSpecificFile(this._current.Table, this._files[this._currentIdx]);
                }
                return this._current;
            }
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        /// <summary>
        /// Each filter left null accepts everything, and both day bounds are inclusive.
        /// </summary>
        public bool MoveNext()
        {
            var keep = false;
            do
            {
                this._currentIdx++;
                if (this._currentIdx >= this._filesCount)
                {
                    return false;
                }
                keep = true;
                var file = this._files[this._currentIdx];
                if(this._fromDay.HasValue && file.Day < this._fromDay.Value)
                    keep = false;
                else if (this._toDay.HasValue && file.Day > this._toDay.Value)
                    keep = false;
                else if (this._computer.HasValue && file.Computer != this._computer.Value)
                    keep = false;
                else if (this._person.HasValue && file.Person != this._person.Value)
                    keep = false;
            }while(!keep);
            // Dropping the cached descriptor makes the next Current read load the newly reached
            // file.
            this._current = null;
            return true;
        }

        public void Reset()
        {
            // Goes back to before the first file, so the next MoveNext starts again at index 0.
            _currentIdx = -1;
            _current = null;
        }
    }
}
