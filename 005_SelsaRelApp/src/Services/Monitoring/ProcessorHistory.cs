/*
 * Keeps the processor figures of the last Capacity samples in one flat array. Block 0 holds the
 * total and block p+1 holds logical processor p; each block has Capacity slots used as a ring with
 * one shared write position. Append writes one slot across every block, advances the head and
 * bumps Version. At maps an index counted from the oldest kept sample back to a slot. A sample
 * with a different layout instance or meter mode calls Reset, which empties the ring and
 * reallocates the array only when its length changes.
 */
using System;

namespace SelsaRel.App.Services.Monitoring
{
    /// <summary>
    /// The processor figures of the most recent samples of a run, in the shape a graph wants:
    /// a fixed number of points for the total and for each logical processor.
    ///
    /// A change of layout or of mode starts the series over. A point is NaN where its sample had no
    /// figure for it.
    /// </summary>
    public sealed class ProcessorHistory
    {
        /// <summary>One minute at the default rate.</summary>
        public const int DefaultCapacity = 60;

        /// <summary>
        /// The total's series and then one per processor, each <see cref="Capacity"/> long and used as a ring.
        /// </summary>
        private double[] _values = Array.Empty<double>();
        /// <summary>
        /// Number of per-processor series, not counting the total; zero in any mode other than
        /// PerProcessor.
        /// </summary>
        private int _series;
        private int _head; // Where the next sample is written.

        /// <param name="capacity">Samples kept per series, and so the width of the horizontal axis.</param>
        public ProcessorHistory(int capacity = DefaultCapacity)
        {
            // A capacity of at least one keeps the modulo in Append and At from dividing by zero.
            ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1, nameof(capacity));
            Capacity = capacity;
        }

        /// <summary>Samples kept per processor.</summary>
        public int Capacity { get; }

        /// <summary>Samples currently kept (at most <see cref="Capacity"/>).</summary>
        public int Count { get; private set; }

        /// <summary>The layout the figures are of, or <see langword="null"/> before the first sample.</summary>
        public ProcessorLayout? Layout { get; private set; }

        /// <summary>What the total figure is, with <see cref="Layout"/>; <see cref="MeterMode.None"/>
        /// on a machine with nothing to show and before the first sample.</summary>
        public MeterMode Mode { get; private set; }

        /// <summary>Number of logical processors per sample, but 0 unless <see cref="Mode"/> is
        /// <see cref="MeterMode.PerProcessor"/>.</summary>
        public int Processors => _series;

        /// <summary>
        /// Increases on every <see langword="Clear"/>, every reset and every <see langword="Append"/>, so that a
        /// consumer may redraw only on change.
        /// </summary>
        public long Version { get; private set; }

        /// <summary>
        /// Returns to the state before the first sample. Layout becomes null, so the next Append
        /// always resets.
        /// </summary>
        public void Clear()
        {
            Layout = null;
            Mode = MeterMode.None;
            _series = 0;
            _values = [];
            _head = 0;
            Count = 0;
            Version++;
        }

        public void Append(MonitorSample sample)
        {
            ArgumentNullException.ThrowIfNull(sample);

            var mode = MeterLayout.ModeOf(sample);
            // Layouts are compared by reference, so an equal layout held in a new instance still
            // restarts the series.
            if (!ReferenceEquals(sample.Layout, Layout) || mode != Mode)
            {
                Reset(sample.Layout, mode);
            }

            // In None mode the array is empty, so nothing is written and Count stays zero.
            if (mode == MeterMode.None)
            {
                return;
            }

            var slot = _head;
            _values[slot] = sample.AverageBusy ?? double.NaN;
            var busy = sample.Busy;
            // Processor points are written only when the sample has exactly one figure per series.
            // A shorter or longer list makes every processor's point NaN rather than misplacing
            // values.
            var complete = busy.Count == _series;
            for (var processor = 0; processor < _series; processor++)
            {
                // Example: with capacity 60, processor 2 at slot 5 is stored at index 3*60+5 =
                // 185.
                _values[(processor + 1) * Capacity + slot] = complete ? busy[processor] : double.NaN;
            }

            // Once Count reaches Capacity, each write overwrites the oldest slot.
            _head = (slot + 1) % Capacity;
            if (Count < Capacity)
            {
                Count++;
            }

            Version++;
        }

        /// <summary>True for -1 (the total) and for the logical processors that the current layout has.</summary>
        public bool HasSeries(int series) => Mode != MeterMode.None && series >= -1 && series < _series;

        /// <summary>
        /// The busy fraction of <paramref name="series"/> at <paramref name="index"/>: 0 is the oldest kept
        /// sample and <see cref="Count"/> - 1 the newest. NaN where that sample had no figure for the
        /// series: no total, or not one figure for every processor.
        /// </summary>
        public double At(int series, int index)
        {
            if (!HasSeries(series))
            {
                throw new ArgumentOutOfRangeException(nameof(series), series, "No such series.");
            }

            // The unsigned comparison also rejects negative indexes in the same test.
            if ((uint)index >= (uint)Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "No such sample.");
            }

            // The oldest kept sample is Count samples before the next write.
            var slot = (_head - Count + index + Capacity) % Capacity;
            return _values[(series + 1) * Capacity + slot];
        }

        private void Reset(ProcessorLayout layout, MeterMode mode)
        {
            Layout = layout;
            Mode = mode;
            _series = mode == MeterMode.PerProcessor ? layout.LogicalProcessors : 0;
            // The extra block is the total. PerProcessor mode with 8 processors and capacity 60
            // needs 9*60 = 540 values; other modes except None keep only the total's block.
            var length = mode == MeterMode.None ? 0 : (_series + 1) * Capacity;
            // An array of the right length is reused. Its old values stay in place, but Count 0
            // keeps At from reaching them.
            if (_values.Length != length)
            {
                _values = length == 0 ? [] : new double[length];
            }

            _head = 0;
            Count = 0;
            Version++;
        }
    }
}
