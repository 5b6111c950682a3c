// Stand-in for NationalInstruments.Analysis.Dsp; not the real library. The analysis library is not
// here: RealFft throws, and FFTProcessor falls back to its own transform, as it does when the
// library is absent.
using System;

namespace NationalInstruments.Analysis.Dsp
{
    public static class Transforms
    {
        public static ComplexDouble[] RealFft(double[] data, bool shift)
            => throw new NotSupportedException("NI Analysis library not installed");
    }
}
