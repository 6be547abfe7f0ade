using System;
using System.Linq;
using System.Collections.Generic;

using Android.Runtime;
using Android.Util;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.Content;

using Debug = System.Diagnostics.Debug;
using Math = System.Math;

namespace LantaTix
{
    /// <summary>
    /// A 24-hour dial with 48 half-hour slots. Index 0 is drawn at the top (-90 degrees) and
    /// indices increase clockwise.
    /// </summary>
    [Register("lantatix.Timer48View")]
    public class Timer48View : View, GestureDetector.IOnGestureListener
    {
        bool isEditMode;

        GestureDetector gestureDetector;

        Bitmap iconLockOpen;
        Bitmap iconLockClosed;
        Bitmap iconCopy;
        Bitmap iconPaste;

        Color tickColor;

        Color activeTextColor;
        Color activeIntervalColor1;
        Color activeIntervalColor2;

        Color inactiveTextColor;
        Color inactiveIntervalColor1;
        Color inactiveIntervalColor2;


        Paint paintActiveInterval1;
        Paint paintActiveInterval2;
        Paint paintInactiveInterval1;
        Paint paintInactiveInterval2;
        Paint paintTicks;
        Paint paintTicksHighlight;
        Paint paintActiveText;
        Paint paintInactiveText;
        Paint paintPMText;
        Paint paintBackground;

        float innerRadius;
        float outerInactiveRadius;
        float outerActiveRadius;
        float outerRadius;
        float dotRadius;
        float dotSize;

        float cX; // Center X
        float cY; // Center Y

        RectF tlArea; // TL Title area
        RectF trArea; // TR Title area
        RectF p30Area; // Plus 30 min area
        RectF m30Area; // Minus 30 min area

        float[] ticksFull; // Array for full tick marks
        float[] ticksHalf; // Array for half tick marks

        /// <summary>
        /// Each half-hour slot spans 7.5 degrees (48 * 7.5 = 360). A full hour label spans SWEEP,
        /// 15 degrees.
        /// </summary>
        const float SWEEP = 15; // The angle distance to the next half hour
        const float SWEEP_RADIANS = SWEEP * (float)Math.PI / 180;
        const float HALF_SWEEP = 7.5f; // The angle distance ot the next 1/4 hour
        const float HALF_SWEEP_RADIANS = HALF_SWEEP * (float)Math.PI / 180;

        public Timer48View(Context context) : base(context)
        {
            Initialize(context, null);
        }

        public Timer48View(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize(context, attrs);
        }

        public Timer48View(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize(context, attrs);
        }

        void Initialize(Context context, IAttributeSet attrs)
        {
            gestureDetector = new GestureDetector(this);
            intervals = new List<Interval>();
            // -1 means no touch is in progress; it is reset to -1 on every Up.
            lastIndex = -1;

            if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBeanMr2)
            {
                SetLayerType(LayerType.Software, null);
            }

            // set the colors for all elements in case there is no attribute
            this.tickColor = new Color(ContextCompat.GetColor(context, Resource.Color.colorPrimaryDark));
            this.activeTextColor = new Color(ContextCompat.GetColor(context, Resource.Color.colorPrimary));
            this.activeIntervalColor1 = new Color(ContextCompat.GetColor(context, Resource.Color.colorAccent));
            this.activeIntervalColor2 = new Color(ContextCompat.GetColor(context, Resource.Color.colorAccentDark));

            this.inactiveTextColor = new Color(ContextCompat.GetColor(context, Resource.Color.colorInactiveText));
            this.inactiveIntervalColor1 = new Color(ContextCompat.GetColor(context, Resource.Color.colorInactive));
            this.inactiveIntervalColor2 = new Color(ContextCompat.GetColor(context, Resource.Color.colorInactiveDark));

            if (attrs != null)
            {
                TypedArray a = context.ObtainStyledAttributes(attrs, Resource.Styleable.Timer48View);

                var n = a.IndexCount;
                for (int i = 0; i < n; i++)
                {
                    int attr = a.GetIndex(i);

                    switch (attr)
                    {
                    case Resource.Styleable.Timer48View_tickColor:
                        // The fallback argument is a resource id, not a color value, but it is
                        // only used when the attribute holds no color.
                        this.tickColor = a.GetColor(attr, Resource.Color.colorPrimaryDark);
                        break;
                    case Resource.Styleable.Timer48View_activeTextColor:
                        this.activeTextColor = a.GetColor(attr, Resource.Color.colorPrimary);
                        break;
                    case Resource.Styleable.Timer48View_activeIntervalColor1:
                        this.activeIntervalColor1 = a.GetColor(attr, Resource.Color.colorAccent);
                        break;
                    case Resource.Styleable.Timer48View_activeIntervalColor2:
                        this.activeIntervalColor2 = a.GetColor(attr, Resource.Color.colorAccentDark); ;
                        break;
                    case Resource.Styleable.Timer48View_inactiveTextColor:
                        this.inactiveTextColor = a.GetColor(attr, Resource.Color.colorInactiveText);
                        break;
                    case Resource.Styleable.Timer48View_inactiveIntervalColor1:
                        this.inactiveIntervalColor1 = a.GetColor(attr, Resource.Color.colorInactive);
                        break;
                    case Resource.Styleable.Timer48View_inactiveIntervalColor2:
                        this.inactiveIntervalColor2 = a.GetColor(attr, Resource.Color.colorInactive); ;
                        break;
                    default:
                        break;
                    }
                }

                a.Recycle();
            }

            // ticks
            this.paintTicks = new Paint(PaintFlags.AntiAlias);
            this.paintTicks.SetStyle(Paint.Style.Stroke);
            this.paintTicks.Color = this.tickColor;
            this.paintTicks.StrokeWidth = 2;
            this.paintTicks.StrokeCap = Paint.Cap.Butt;

            this.paintTicksHighlight = new Paint(paintTicks);
            this.paintTicksHighlight.Color = this.activeIntervalColor1;
            this.paintTicksHighlight.StrokeWidth = 4;

            // text
            this.paintActiveText = new Paint(PaintFlags.AntiAlias);
            this.paintActiveText.SetStyle(Paint.Style.FillAndStroke);
            this.paintActiveText.Color = this.activeTextColor;
            this.paintActiveText.StrokeWidth = 1;
            this.paintActiveText.TextAlign = Paint.Align.Center;

            this.paintInactiveText = new Paint(this.paintActiveText);
            this.paintInactiveText.Color = this.inactiveTextColor;

            // interval active
            this.paintActiveInterval1 = new Paint(PaintFlags.AntiAlias);
            this.paintActiveInterval1.SetStyle(Paint.Style.Fill);
            this.paintActiveInterval1.Color = this.activeIntervalColor1;
            this.paintActiveInterval1.StrokeWidth = 1;

            this.paintActiveInterval2 = new Paint(this.paintActiveInterval1);
            this.paintActiveInterval2.Color = activeIntervalColor2;

            // interval inactive
            this.paintInactiveInterval1 = new Paint(this.paintActiveInterval1);
            this.paintInactiveInterval1.Color = this.inactiveIntervalColor1;

            this.paintInactiveInterval2 = new Paint(this.paintActiveInterval1);
            this.paintInactiveInterval2.Color = this.inactiveIntervalColor2;

            this.paintPMText = new Paint(PaintFlags.AntiAlias);
            this.paintPMText.SetStyle(Paint.Style.FillAndStroke);
            this.paintPMText.Color = this.activeIntervalColor2;
            this.paintPMText.StrokeWidth = 1;
            this.paintPMText.TextAlign = Paint.Align.Center;

            this.paintBackground = new Paint(PaintFlags.AntiAlias);
            this.paintBackground.SetStyle(Paint.Style.FillAndStroke);
            this.paintBackground.Color = new Color(ContextCompat.GetColor(Context, Resource.Color.colorBackground));

            // DrawLines takes 4 floats per segment: 24 full-hour ticks and 24 half-hour ticks. The
            // half array is sized 8*24 but only its first 96 entries are filled.
            ticksFull = new float[4 * 24];
            ticksHalf = new float[8 * 24];

            this.iconLockOpen = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_lock_01);
            this.iconLockClosed = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_lock_closed);
            this.iconCopy = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_copy);
            this.iconPaste = BitmapFactory.DecodeResource(Resources, Resource.Drawable.ic_paste);
        }

        public event EventHandler EditModeChanged;

        public event EventHandler CopyInvoked;

        public event EventHandler PasteInvoked;

        public bool IsEditMode
        {
            get
            {
                return isEditMode;
            }
        }

        void OnEditModeChanged()
        {
            var handler = this.EditModeChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        void OnCopyInvoked()
        {
            var handler = this.CopyInvoked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        void OnPasteInvoked()
        {
            var handler = this.PasteInvoked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        bool HasIntervals
        {
            get
            {
                return intervals.Count > 0;
            }
        }

        /// <summary>
        /// An interval is current when it has a grabbed edge: 1 means the start edge, 2 means the
        /// stop edge, 0 means none.
        /// </summary>
        bool HasCurrentInterval
        {
            get
            {
                for (int i = 0; i < intervals.Count; i++)
                {
                    if (intervals[i].ActiveEdge > 0)
                        return true;
                }

                return false;
            }
        }

        Interval CurrentInterval
        {
            get
            {
                for (int i = 0; i < intervals.Count; i++)
                {
                    if (intervals[i].ActiveEdge > 0)
                        return intervals[i];
                }

                return null;
            }
        }

        void ClearCurrentInterval()
        {
            for (int i = 0; i < intervals.Count; i++)
            {
                intervals[i].ClearActiveEdge();
            }
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not skip the element that follows the removed one.
        /// </summary>
        void RemoveCurrentInterval()
        {
            for (int i = intervals.Count - 1; i >= 0; i--)
            {
                if (intervals[i].ActiveEdge > 0)
                    intervals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Moves the grabbed edge forward by one slot, wrapping 47 -&gt; 0. The stop edge cannot
        /// pass the start: once they meet, the interval becomes full and stops growing.
        /// </summary>
        void IncrementCurrentInterval()
        {
            for (int i = intervals.Count - 1; i >= 0; i--)
            {
                // Empty intervals are excluded here, so the IsEmpty branch below never runs from
                // this condition.
                if (intervals[i].ActiveEdge == 1 && !intervals[i].IsEmpty)
                {
                    var newIndex = intervals[i].StartIndex;

                    if (intervals[i].IsEmpty)
                        intervals[i].SwapActiveEdge(newIndex == 47 ? 0 : newIndex + 1);
                    else
                    {
                        intervals[i].StartIndex = newIndex == 47 ? 0 : newIndex + 1;
                        intervals[i].IsFull = false;
                    }
                }
                if (intervals[i].ActiveEdge == 2  && !intervals[i].IsFull)
                {
                    var newIndex = intervals[i].StopIndex;

                    intervals[i].StopIndex = newIndex == 47 ? 0 : newIndex + 1;
                    // When the stop edge reaches the start edge, the interval covers all 48 slots
                    // instead of collapsing to empty.
                    intervals[i].IsFull = intervals[i].StartIndex == intervals[i].StopIndex;
                }
            }
        }

        /// <summary>
        /// Moves the grabbed edge back by one slot, wrapping 0 -&gt; 47. Moving the start edge back
        /// onto the stop edge makes the interval full; moving the stop edge back always clears
        /// full.
        /// </summary>
        void DecrementCurrentInterval()
        {
            for (int i = intervals.Count - 1; i >= 0; i--)
            {
                if (intervals[i].ActiveEdge == 1 && !intervals[i].IsFull)
                {
                    var newIndex = intervals[i].StartIndex;

                    intervals[i].StartIndex = newIndex == 0 ? 47 : newIndex - 1;
                    intervals[i].IsFull = intervals[i].StartIndex == intervals[i].StopIndex;
                }
                if (intervals[i].ActiveEdge == 2 && !intervals[i].IsEmpty)
                {
                    var newIndex = intervals[i].StopIndex;

                    intervals[i].StopIndex = newIndex == 0 ? 47 : newIndex - 1;
                    intervals[i].IsFull = false;
                }
            }
        }

        void ClearEmptyIntervals()
        {
            for (int i = intervals.Count - 1; i >= 0; i--)
            {
                if (intervals[i].IsEmpty)
                    intervals.RemoveAt(i);
            }
        }

        /// <summary>
        /// Normalises intervals by round-tripping them through the 48-bit mask. Overlaps join,
        /// adjacent ranges merge, and grabbed edges are cleared. The single empty interval, if any,
        /// is kept. SingleOrDefault throws if more than one empty interval exists.
        /// </summary>
        bool MergeOverlappingIntervals()
        {
            var join = intervals.Where(x => !x.IsEmpty).ToArray();
            var empty = intervals.SingleOrDefault(x => x.IsEmpty);

            var code = GetState();

            SetState(code);

            if (join.Length == intervals.Count)
            {
                intervals.Clear();
                intervals.AddRange(join);
            }

            if (empty != null)
                intervals.Add(empty);

            // True when the interval count changed, so the caller redraws.
            return join.Length != intervals.Count;
        }

        /// <summary>
        /// Clears every grabbed edge first, so at most one interval is current afterwards. The
        /// first interval that claims the index wins.
        /// </summary>
        bool CheckCurrentInterval(int index)
        {
            ClearCurrentInterval();

            for (int i = 0; i < intervals.Count; i++)
            {
                if (intervals[i].CheckActiveEdge(index))
                    return true;
            }

            return false;
        }

        bool IsActive(int index)
        {
            foreach (var i in intervals)
            {
                if (i.Contains(index) || i.IsFull)
                    return true;
            }

            return false;
        }

        bool IsForwardDrag(Interval interval, int index)
        {
            if (interval.IsEmpty)
            {
                // Dragging away from an empty interval chooses its direction. The checks across
                // the 47/0 seam handle wrap-around: from 11 or lower to 37 or higher counts as
                // backward, and from 37 or higher to 11 or lower counts as forward.
                if (index > 36 && lastIndex < 12)
                    return false;

                if (lastIndex > 36 && index < 12)
                    return true;

                return lastIndex - index < 0;
            }
            else
            {
                return false;
            }
        }

        bool UpdateState(float x, float y, bool isDrag)
        {
            float dX = (float)(x - cX);
            float dY = (float)(y - cY);

            var radius = (float)Math.Sqrt(dX * dX + dY * dY);

            // A tap within one sixth of the inner radius hits the lock icon and toggles edit mode.
            // This runs even outside edit mode.
            if (!isDrag && radius < innerRadius / 6)
            {
                isEditMode = !isEditMode;
                OnEditModeChanged();
                return true;
            }

            if (!isEditMode)
                return false;


            if (!isDrag)
            {
                // A tap must land near the ring, between 0.9 inner and 1.1 outer radius. Drags are
                // not range-checked, so they keep tracking after leaving the ring.
                if (radius < innerRadius * 0.9f || radius > outerRadius * 1.1f)
                    return false;
            }

            // Atan2 runs clockwise on screen because y points down. For example, 0 degrees (3
            // o'clock) gives index 11 + 0 = 11; -90 degrees (top) gives 59 - 12 = 47; 180 degrees
            // gives 12 + 24 = 36.
            float angle = (float)(Math.Atan2(dY, dX) * 180.0f / Math.PI);

            int index = 0;

            if (angle > -90.0f && angle <= 0)
                index = 11 + (int)(angle / HALF_SWEEP);

            if (angle > -180.0f && angle <= -90.0f)
                index = 59 + (int)(angle / HALF_SWEEP);

            if (angle > 0 && angle <= 90)
                index = 12 + (int)(angle / HALF_SWEEP);

            if (angle > 90 && angle <= 180)
                index = 12 + (int)(angle / HALF_SWEEP);

            Debug.Print("Index: " + index + " for angle " + angle + " radius " + radius);

            // Out-of-range results are ignored. Near -180 degrees the formula gives 59 - 23 = 36,
            // which is still in range.
            if (index >= 0 && index < 48)
            {
                if (!isDrag)
                {
                    // Drops the empty interval left by an earlier tap, so only one unfinished
                    // interval exists at a time.
                    ClearEmptyIntervals();

                    if (!CheckCurrentInterval(index))
                    {
                        var interval = new Interval(index);
                        intervals.Add(interval);
                    }

                    lastIndex = index;
                    return true;
                }
                else
                {
                    if (index != lastIndex)
                    {
                        if (HasCurrentInterval)
                        {
                            var current = CurrentInterval;

                            // A freshly tapped (empty) interval grabs its start edge. Dragging
                            // forward switches to moving the stop edge, so the range grows
                            // clockwise.
                            if (current.IsEmpty && IsForwardDrag(current, index))
                                current.SwapActiveEdge(index);
                            else
                                current.SetActiveEdge(index);
                        }

                        lastIndex = index;
                        return true;
                    }
                }
            }

            return false;
        }

        List<Interval> intervals;
        int lastIndex;

        /// <summary>
        /// A half-open slot range [StartIndex, StopIndex) that may wrap past 47. Equal indices mean
        /// empty unless IsFull is set, in which case all 48 slots are covered.
        /// </summary>
        class Interval
        {
            public int StartIndex;
            public int StopIndex;
            public bool IsFull;
            public int ActiveEdge;

            public Interval(int index)
            {
                StartIndex = StopIndex = index;
                ActiveEdge = 1;
            }

            public bool IsEmpty
            {
                get
                {
                    return StartIndex == StopIndex && !IsFull;
                }
            }

            public bool Contains(int index)
            {
                if (StartIndex < StopIndex)
                    return index >= StartIndex && index < StopIndex;
                else
                    return (StartIndex > StopIndex) && ((index >= StartIndex && index < 48) || (index >= 0 && index < StopIndex));
            }

            /// <summary>
            /// Grabs the edge nearer to index and reports whether the index lies inside. For
            /// example, Start 40 and Stop 4 with index 46: 6 &lt;= 6, so the start edge is grabbed.
            /// </summary>
            public bool CheckActiveEdge(int index)
            {
                if (StartIndex < StopIndex)
                {
                    if (index >= StartIndex && index < StopIndex)
                    {
                        if (index - StartIndex <= StopIndex - index)
                            ActiveEdge = 1;
                        else
                            ActiveEdge = 2;

                        return true;
                    }
                }
                else if (StartIndex > StopIndex)
                {
                    if (index >= StartIndex && index < 48)
                    {
                        if (index - StartIndex <= 48 - index + StopIndex)
                            ActiveEdge = 1;
                        else
                            ActiveEdge = 2;

                        return true;
                    }
                    if (index >= 0 && index < StopIndex)
                    {
                        if (48 - StartIndex + index <= StopIndex - index)
                            ActiveEdge = 1;
                        else
                            ActiveEdge = 2;

                        return true;
                    }

                }
                else
                {
                    if (index == StartIndex)
                    {
                        ActiveEdge = 1;
                        return true;
                    }
                }

                return false;
            }

            public void SetActiveEdge(int index)
            {
                switch (ActiveEdge)
                {
                    case 1:
                        StartIndex = index;
                        break;
                    case 2:
                        StopIndex = index;
                        break;
                    default:
                        break;
                }
            }

            public void SwapActiveEdge(int index)
            {
                switch (ActiveEdge)
                {
                    case 1:
                        ActiveEdge = 2;
                        StopIndex = index;
                        break;
                    case 2:
                        ActiveEdge = 1;
                        StartIndex = index;
                        break;
                    default:
                        break;
                }
            }

            public void ClearActiveEdge()
            {
                ActiveEdge = 0;
            }

            public override string ToString()
            {
                return string.Format("[Interval: IsEmpty={0}, Start={1}, Stop={2}, Edge={3}]", IsEmpty, StartIndex, StopIndex, ActiveEdge);
            }
        }

        /// <summary>
        /// Packs the covered slots into the low 48 bits of a long, with bit i for slot i. A full
        /// interval sets all 48 bits. For example, 22:00-01:00 (Start 44, Stop 2) sets bits 44-47
        /// and 0-1.
        /// </summary>
        public long GetState()
        {
            long result = 0;

            foreach (var interval in intervals)
            {
                if (interval.IsFull)
                    result = 0xFFFFFFFFFFFF;

                if (interval.StartIndex < interval.StopIndex)
                {
                    for (int i = interval.StartIndex; i < interval.StopIndex; i++)
                        result |= (1L << i);
                }

                if (interval.StartIndex > interval.StopIndex)
                {
                    for (int i = interval.StartIndex; i < 48; i++)
                        result |= (1L << i);

                    for (int i = 0; i < interval.StopIndex; i++)
                        result |= (1L << i);
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds intervals from the mask as runs of set bits. A run ending at slot 47 is joined
        /// with a run starting at 0, so 44..1 becomes one wrapped interval. Grabbed edges are
        /// cleared.
        /// </summary>
        public void SetState(long state)
        {
            intervals.Clear();

            Interval current = null;

            for (int i = 0; i < 48; i++)
            {
                if ((state & (1L << i)) != 0)
                {
                    if (current == null)
                        current = new Interval(i);

                    current.StopIndex = (i + 1) % 48;
                }
                else
                {
                    if (current != null)
                    {
                        intervals.Add(current);
                        current = null;
                    }
                }
            }

            if (current != null)
                intervals.Add(current);

            ClearCurrentInterval();

            if (intervals.Count == 1)
                intervals[0].IsFull = intervals[0].StartIndex == intervals[0].StopIndex;

            if (intervals.Count >= 2)
            {
                Interval first = intervals[intervals.Count - 1];
                Interval second = intervals[0];

                if (first.StopIndex == 0 && second.StartIndex == 0)
                {
                    first.StopIndex = second.StopIndex;
                    intervals.Remove(second);
                }
            }
        }

        void DrawSetup(int w, int h)
        {
            cX = w / 2;
            cY = h / 2;

            // The ring takes 98% of the smaller padded half-extent. The hour labels and the lock
            // icon sit inside innerRadius (70% of it).
            outerRadius = (float)Math.Min(cX - PaddingLeft - PaddingRight, cY - PaddingTop - PaddingBottom) * 0.98f;
            innerRadius = (float)outerRadius * 0.7f;

            var dotRadius = innerRadius + (outerRadius - innerRadius) * 2.8f / 5;
            this.outerActiveRadius = innerRadius + (outerRadius - innerRadius) * 2 / 5;
            this.outerInactiveRadius = innerRadius + (outerRadius - innerRadius) * 1 / 5;
            this.dotRadius = dotRadius;
            this.dotSize = 10;

            for (int i = -6; i < 18; i++)
            {
                var angle = i * SWEEP_RADIANS;

                ticksFull[4 * (i + 6) + 0] = cX + innerRadius * (float)Math.Cos(angle);
                ticksFull[4 * (i + 6) + 1] = cY + innerRadius * (float)Math.Sin(angle);
                ticksFull[4 * (i + 6) + 2] = cX + dotRadius * (float)Math.Cos(angle);
                ticksFull[4 * (i + 6) + 3] = cY + dotRadius * (float)Math.Sin(angle);
            }

            for (int i = -6; i < 18; i++)
            {
                var angle = i * SWEEP_RADIANS + HALF_SWEEP_RADIANS;

                ticksHalf[4 * (i + 6) + 0] = cX + outerActiveRadius * (float)Math.Cos(angle);
                ticksHalf[4 * (i + 6) + 1] = cY + outerActiveRadius * (float)Math.Sin(angle);
                ticksHalf[4 * (i + 6) + 2] = cX + dotRadius * (float)Math.Cos(angle);
                ticksHalf[4 * (i + 6) + 3] = cY + dotRadius * (float)Math.Sin(angle);
            }

            // Corner hit areas: top-left is copy, top-right is paste or trash, bottom corners are
            // -30 and +30 minutes. These rectangles span the full view, not the padded area.
            var buttonWidth = (Width - PaddingLeft - PaddingRight) / 4;
            var buttonHeight = buttonWidth / 2f;

            tlArea = new RectF(0, 0, buttonHeight * 1.5f, buttonHeight);
            trArea = new RectF(Width - buttonHeight * 1.5f, 0, Width, buttonHeight);
            m30Area = new RectF(0, Height - buttonHeight, buttonWidth, Height);
            p30Area = new RectF(Width - buttonWidth, Height - buttonHeight, Width, Height);

            this.paintActiveText.TextSize = innerRadius / 9;
            this.paintInactiveText.TextSize = innerRadius / 9;
            this.paintPMText.TextSize = innerRadius / 5;
        }

        void DrawTimer(Canvas canvas)
        {
            base.Draw(canvas);

            var path = new Path();

            var textRadius = innerRadius - this.paintActiveText.TextSize * 1.05f;
            var textArea = new RectF(cX - textRadius, cY - textRadius, cX + textRadius, cY + textRadius);

            var dotArea = new RectF(cX - dotRadius, cY - dotRadius, cX + dotRadius, cY + dotRadius);
            var outerInactiveArea = new RectF(cX - outerInactiveRadius, cY - outerInactiveRadius, cX + outerInactiveRadius, cY + outerInactiveRadius);
            var outerArea = new RectF(cX - outerRadius, cY - outerRadius, cX + outerRadius, cY + outerRadius);

            var iconWidth = textRadius / 3;
            var iconRect = new Rect((int)(cX - iconWidth/2), (int)(cY - iconWidth / 2), (int)(cX + iconWidth/2), (int)(cY + iconWidth / 2));


            // Show the current interval
            if (isEditMode && HasCurrentInterval && !CurrentInterval.IsEmpty)
            {
                var current = CurrentInterval;
                // Arc length in degrees. When the range wraps it is counted through 48, e.g. Start
                // 44, Stop 2 gives 6 * 7.5 = 45.
                var angle = current.StartIndex < current.StopIndex ? (current.StopIndex - current.StartIndex) * HALF_SWEEP : (48 - current.StartIndex + current.StopIndex) * HALF_SWEEP;

                // Subtracting 12 slots (90 degrees) turns slot 0 into the canvas's -90 degree top
                // position.
                canvas.DrawArc(outerArea, (CurrentInterval.StartIndex - 12) * HALF_SWEEP, angle, true, paintInactiveInterval1);
                // Covers the centre of the highlight so only the outer band beyond the dots
                // remains visible.
                canvas.DrawCircle(cX, cY, dotRadius, paintBackground);
            }

            // draw intervals

            for (int i = -12; i < 36; i++)
            {
                var active = IsActive(i + 12);
                // Colours alternate each full hour (every 2 slots). The +0.02 degree overlap hides
                // hairline seams between the slices.
                var flag = ((i + 12) / 2) % 2 == 0;

                if (active)
                {
                    var paint = flag? paintActiveInterval2 : paintActiveInterval1;

                    canvas.DrawArc(dotArea, HALF_SWEEP * i, HALF_SWEEP + 0.02f, true, paint);
                }
                else
                {
                    var paint = flag ? paintInactiveInterval2 : paintInactiveInterval1;

                    canvas.DrawArc(outerInactiveArea, HALF_SWEEP * i, HALF_SWEEP + 0.02f, true, paint);
                }
            }

            // Paints over the wedge centres so only ring bands remain under the hour labels.
            canvas.DrawCircle(cX, cY, innerRadius, paintBackground);

            // draw hour number
            for (int i = -6; i < 18; i++)
            {
                // An hour label is highlighted only when both of its half-hour slots are active.
                var active = IsActive((i+6) * 2) && IsActive((i + 6) * 2 + 1);

                path.Reset();
                path.AddArc(textArea, SWEEP * i - HALF_SWEEP, SWEEP);

                canvas.DrawTextOnPath((i + 6) + "", path, 0, 0, active ? paintActiveText : paintInactiveText);
            }

            // draw the ticks
            canvas.DrawLines(ticksFull, paintTicks);
            canvas.DrawLines(ticksHalf, paintTicks);

            // draw the icon
            if (isEditMode)
            {
                canvas.DrawBitmap(iconLockOpen, null, iconRect, paintTicks);
            }
            else
            {
                canvas.DrawBitmap(iconLockClosed, null, iconRect, paintTicks);
            }

            if (isEditMode && HasCurrentInterval)
            {
                var current = CurrentInterval;

                // The start edge always gets a handle. A second handle is drawn only for a real
                // range; empty and full intervals have just one.
                DrawDragbar(canvas, current.StartIndex, current.ActiveEdge == 1);

                if (!current.IsEmpty && !current.IsFull)
                    DrawDragbar(canvas, current.StopIndex, current.ActiveEdge == 2);

                DrawTrash(canvas);
                DrawIncrements(canvas);
            }

            if (!isEditMode)
            {
                DrawCopyPaste(canvas);
            }
        }

        void DrawDragbar(Canvas canvas, int index, bool isHighlight)
        {
            var angle = (index - 12) * HALF_SWEEP_RADIANS;

            var cX2 = cX + outerRadius * (float)Math.Cos(angle);
            var cY2 = cY + outerRadius * (float)Math.Sin(angle);
            var cX3 = cX2 + (dotSize / 2 + 4) * (float)Math.Cos(angle);
            var cY3 = cY2 + (dotSize / 2 + 4) * (float)Math.Sin(angle);

            var paint = isHighlight ? paintTicksHighlight : paintTicks;

            canvas.DrawLine(cX + innerRadius * (float)Math.Cos(angle), cY + innerRadius * (float)Math.Sin(angle), cX2, cY2, paint);
            canvas.DrawCircle(cX3, cY3, dotSize, paint);
        }

        void DrawTrash(Canvas canvas)
        {
            var radius = trArea.Height() / 3;

            var y1 = PaddingTop;
            var y2 = PaddingTop + radius;
            var x1 = Width - PaddingRight;
            var x2 = Width - PaddingRight - radius;

            canvas.DrawLine(x2, y1, x1, y2, paintTicksHighlight);           
            canvas.DrawLine(x2, y2, x1, y1, paintTicksHighlight);            
        }

        void DrawIncrements(Canvas canvas)
        {
            var cX1 = m30Area.Left + m30Area.Width() / 2;
            var cX2 = p30Area.Left + p30Area.Width() / 2;
            var cY1 = m30Area.Top + m30Area.Height() / 2 - ((paintPMText.Descent() + paintPMText.Ascent()) / 2) ; // http://stackoverflow.com/questions/11120392/android-center-text-on-canvas

            canvas.DrawText("-30min", cX1, cY1, paintPMText);
            canvas.DrawText("+30min", cX2, cY1, paintPMText);
        }

        void DrawCopyPaste(Canvas canvas)
        {
            var border = (tlArea.Width() - tlArea.Height()) / 2;
            var inner = tlArea.Height() / 5;

            var iconArea = new RectF(tlArea.Left + inner + border, inner, tlArea.Right - inner - border, tlArea.Bottom - inner);

            canvas.DrawBitmap(iconCopy, null, iconArea, paintTicks);

            iconArea = new RectF(trArea.Left + inner + border, inner, trArea.Right - inner - border, trArea.Bottom - inner);

            canvas.DrawBitmap(iconPaste, null, iconArea, paintTicks);
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            DrawSetup(w, h);
        }

        public override void Draw(Canvas canvas)
        {
            DrawTimer(canvas); 
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            var result = false;

            if (e.Action == MotionEventActions.Down)
            { 
                result = UpdateState(e.GetX(), e.GetY(), false);
            }

            // Button actions apply on Up. Copy and paste are only reachable in locked mode; trash
            // and the 30-minute steps need a current interval in edit mode.
            if (e.Action == MotionEventActions.Up)
            {
                if (isEditMode && HasCurrentInterval)
                {
                    if (trArea.Contains(e.GetX(), e.GetY()))
                    {
                        RemoveCurrentInterval();
                        result = true;
                    }
                    if (p30Area.Contains(e.GetX(), e.GetY()))
                    {
                        IncrementCurrentInterval();
                        result = true;
                    }
                    if (m30Area.Contains(e.GetX(), e.GetY()))
                    {
                        DecrementCurrentInterval();
                        result = true;
                    }
                }

                if (!isEditMode)
                {
                    if (tlArea.Contains(e.GetX(), e.GetY()))
                    {
                        OnCopyInvoked();
                    }
                    if (trArea.Contains(e.GetX(), e.GetY()))
                    {
                        OnPasteInvoked();

                        result = true;
                    }
                }

                // Normalises after every gesture, which also clears the grabbed edge.
                result |= MergeOverlappingIntervals();
                lastIndex = -1;
            }

            if (result)
            {
                Invalidate();
            }

            // The detector sees every event; OnDown returns true so scroll events follow.
            return gestureDetector.OnTouchEvent(e);
        }

        public bool OnDown(MotionEvent e)
        {
            return true;
        }

        public bool OnSingleTapUp(MotionEvent e)
        {
            return false;
        } 

        /// <summary>
        /// Drag updates come from the detector's scroll callback, using the latest point.
        /// </summary>
        public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
        {
            var result = UpdateState(e2.GetX(), e2.GetY(), true);

            if (result)
                Invalidate();

            return true;
        }

        public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
        {
            return true;
        }

        public void OnLongPress(MotionEvent e)
        {

        }

        public void OnShowPress(MotionEvent e)
        {

        }
    }
}
