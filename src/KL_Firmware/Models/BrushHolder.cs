/*
 * Caches one SolidBrush per colour, creating each the first time it is asked for, under a lock,
 * and reusing it afterwards. Dispose disposes every cached brush, so brushes handed out earlier
 * become unusable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace KL_Firmware.Models
{
    public class BrushHolder : IDisposable
    {
        private readonly IDictionary<Color, Brush> _brushes;
        public BrushHolder() => _brushes = new Dictionary<Color, Brush>();

        public Brush GetBrush(Color color)
        {
            lock (this)
            {
                if (!_brushes.ContainsKey(color))
                    _brushes[color] = new SolidBrush(color);
                return _brushes[color];
            }
        }

        public void Dispose()
        {
            foreach (Brush b in _brushes.Values)
                b.Dispose();
        }
    }
}
