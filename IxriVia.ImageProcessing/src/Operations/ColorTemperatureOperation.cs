/*
 * Shifts colour temperature by multiplying the R, G and B planes by factors taken from a
 * black-body table in an embedded resource. The table is read lazily, once for each choice of
 * colour matching functions, and the entry closest to ColorTemperature is selected before any
 * plane is scaled. With WhiteBalanceCorrection set, the inverse factors are applied instead.
 */
using IxriVia.Mathematics.LinearAlgebra;
using System;
using System.Globalization;
using System.IO;

namespace IxriVia.ImageProcessing.Operations
{
    public class ColorTemperatureOperation : InPlaceBitmapOperation
    {
        private ScaleEntry[] _scaleLUT;
        private CMF _colorMatchingFunctions;
        public float ColorTemperature = 6550;
        public CMF ColorMatchingFunctions
        {
            get { return _colorMatchingFunctions; }
            set
            {
                // Changing the colour matching functions discards the table, so the next use
                // reloads the matching rows.
                if (value != _colorMatchingFunctions)
                {
                    _scaleLUT = null;
                    _colorMatchingFunctions = value;
                }
            }
        }
        public bool WhiteBalanceCorrection;
        /// <summary>
        /// Counts the rows while the table is loaded, and afterwards holds the index of the
        /// selected entry.
        /// </summary>
        private int _lutEntry;

        public override void Apply()
        {
            LoadScaleLookup();
            DetermineLUTEntry();
            base.Apply();
        }

        public float[] GetWhiteBalancingColor()
        {
            LoadScaleLookup();
            DetermineLUTEntry();
            return new[] { _scaleLUT[_lutEntry].R, _scaleLUT[_lutEntry].G, _scaleLUT[_lutEntry].B };
        }

        /// <summary>
        /// Linear search for the smallest distance; because the comparison is strict, the earlier
        /// entry wins a tie.
        /// </summary>
        private void DetermineLUTEntry()
        {
            var minDistance = float.PositiveInfinity;
            for (var i = 0; i < _scaleLUT.Length; i++)
            {
                var distance = Math.Abs(_scaleLUT[i].T - ColorTemperature);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    _lutEntry = i;
                }
            }
        }

        public enum CMF
        {
            CIE1964 = 0,
            CIE1931 = 1
        }

        private struct ScaleEntry
        {
            public float T;
            public float R;
            public float G;
            public float B;
        }

        private void LoadScaleLookup()
        {
            if (_scaleLUT == null)
            {
                // At most 800 rows are read; the array is trimmed to the actual count at the end.
                _scaleLUT = new ScaleEntry[800];
                var bbrColorFile = new StreamReader(GetType().Assembly.GetManifestResourceStream("IxriVia.ImageProcessing.Resources.bbr_color.txt"));
                string cmf;
                if (ColorMatchingFunctions == CMF.CIE1931)
                {
                    cmf = "2deg";
                }
                else
                {
                    cmf = "10deg";
                }
                _lutEntry = 0;
                while (!bbrColorFile.EndOfStream)
                {
                    var line = bbrColorFile.ReadLine();
                    string[] lineSplit = line.Split(null as Char[], StringSplitOptions.RemoveEmptyEntries);
                    // Lines starting with "#" are skipped. Column 0 holds the temperature, column
                    // 2 the colour matching tag ("2deg" for CIE1931, "10deg" otherwise), and
                    // columns 6 to 8 the R, G and B factors.
                    if (lineSplit[0] != "#" && lineSplit[2] == cmf)
                    {
                        _scaleLUT[_lutEntry++] = new ScaleEntry
                        {
                            T = float.Parse(lineSplit[0]),
                            R = float.Parse(lineSplit[6], NumberFormatInfo.InvariantInfo),
                            G = float.Parse(lineSplit[7], NumberFormatInfo.InvariantInfo),
                            B = float.Parse(lineSplit[8], NumberFormatInfo.InvariantInfo)
                        };
                    }
                }
                bbrColorFile.Dispose();

                Array.Resize(ref _scaleLUT, _lutEntry);
            }
        }

        protected override void ApplyToPlane(BitmapPlane srcPlane, BitmapPlane dstPlane, int planeIndex)
        {
            float scale;
            if (planeIndex == 0)
            {
                scale = _scaleLUT[_lutEntry].R;
            }
            else if (planeIndex == 1)
            {
                scale = _scaleLUT[_lutEntry].G;
            }
            else if (planeIndex == 2)
            {
                scale = _scaleLUT[_lutEntry].B;
            }
            else
            {
                // Only three planes are accepted; a fourth plane, such as alpha, throws.
                throw new ArgumentException();
            }
            if (WhiteBalanceCorrection)
            {
                // Inverts the tint: a factor of 0.8 becomes 1.25.
                scale = 1 / scale;
            }
            dstPlane.Mult(scale);
        }
    }
}
