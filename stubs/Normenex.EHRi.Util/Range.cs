// Stand-in for Range<T> of the maker's own Normenex.EHRi.Util library, which can't be had here:
// only the members the host calls, compiled into the host.
using System.Collections.Generic;
using System.Numerics;

namespace Normenex.EHRi.Util
{
    public class Range<T> where T : INumber<T>
    {
        public Range(T min, T max)
        {
            Min = min;
            Max = max;
        }

        public T Min { get; set; }

        public T Max { get; set; }

        public bool Contains(T value) => value >= Min && value <= Max;

        public IEnumerable<T> AsEnumerable()
        {
            for (var value = Min; value <= Max; value++)
                yield return value;
        }
    }
}
