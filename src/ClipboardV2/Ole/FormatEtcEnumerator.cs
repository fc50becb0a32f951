/*
 * Walks a fixed array of FORMATETC entries for COM callers, keeping one cursor that Next and Skip
 * advance, Reset rewinds to zero and Clone copies into a new enumerator sharing the same array.
 */
using System.Runtime.InteropServices.ComTypes;

namespace CALVEDEX.ClipboardV2.Ole
{
    internal sealed class FormatEtcEnumerator : IEnumFORMATETC
    {
        private readonly FORMATETC[] _items;
        private int _index;

        public FormatEtcEnumerator(FORMATETC[] items)
        {
            _items = items;
            _index = 0;
        }

        public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && _index < _items.Length)
            {
                rgelt[fetched] = _items[_index];
                fetched++;
                _index++;
            }

            if (pceltFetched != null && pceltFetched.Length > 0)
            {
                pceltFetched[0] = fetched;
            }

            // S_OK only when all celt requested entries were filled; for example celt 3 with one
            // entry left copies that one, reports 1 fetched and returns S_FALSE.
            return fetched == celt ? Native.S_OK : 1; // S_FALSE
        }

        public int Skip(int celt)
        {
            // The index is clamped so it never moves past the end of the array; S_FALSE only when
            // fewer than celt formats were left to skip.
            int skipped = System.Math.Min(celt, _items.Length - _index);
            _index += skipped;
            return skipped == celt ? Native.S_OK : 1;
        }

        public int Reset()
        {
            _index = 0;
            return Native.S_OK;
        }

        public void Clone(out IEnumFORMATETC newEnum)
        {
            newEnum = new FormatEtcEnumerator(_items) { _index = _index };
        }
    }
}
