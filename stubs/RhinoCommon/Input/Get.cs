// Stand-in for RhinoCommon's command-line input (Rhino.Input, Rhino.Input.Custom). Prompts are answered by
// the macro's next tokens (Rhino.Runtime.Host.NextToken): object ids ending on "_Enter" (or the preselected
// objects), "x,y,z" points, numbers, strings, option names ("Name" or "Name=Value"); "_Enter" gives the
// default or nothing; "_Cancel", or no token left, cancels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8,
        Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15,
        Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23,
        ExitRhino = 0x0FFFFFFF
    }

    public static class RhinoGet
    {
        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.GeometryFilter = filter;
            go.GetMultiple(1, 0);
            rhObjects = go.CommandResult() == Result.Success ? go.Objects() : null;
            return go.CommandResult();
        }

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.GeometryFilter = filter;
            go.Get();
            rhObject = go.CommandResult() == Result.Success ? go.Object(0) : null;
            return go.CommandResult();
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            var gn = new GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.AcceptNothing(acceptNothing);
            gn.SetDefaultNumber(outputNumber);
            gn.SetLowerLimit(lowerLimit, false);
            gn.SetUpperLimit(upperLimit, false);
            gn.Get();
            if (gn.CommandResult() != Result.Success) return gn.CommandResult();
            outputNumber = gn.Number();
            return Result.Success;
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) =>
            GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);

        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            gp.Get();
            point = gp.CommandResult() == Result.Success ? gp.Point() : Point3d.Unset;
            return gp.CommandResult();
        }

        /// <summary>Answered by the off or the on word; Enter keeps the value.</summary>
        public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
        {
            var go = new GetOption();
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.AddOption(offPrompt);
            var on = go.AddOption(onPrompt);
            if (go.Get() != GetResult.Option) return go.CommandResult();
            boolValue = go.OptionIndex() == on;
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
        /// <summary>
        /// Always the English name in this stub; in Rhino it is the option's name in the user's
        /// interface language.
        /// </summary>
        public string LocalName => EnglishName;
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public double CurrentValue { get; set; }
        internal double LowerLimit { get; } = double.MinValue;
        internal double UpperLimit { get; } = double.MaxValue;
    }

    /// <summary>The prompt machinery all gets share: the prompt, its options, and its result.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        readonly List<Action<string, Func<string>>> _setters = new List<Action<string, Func<string>>>();
        bool _acceptNothing;
        CommandLineOption _option;
        protected internal GetResult Result { get; set; } = GetResult.NoResult;

        public string Prompt { get; private set; }
        public void SetCommandPrompt(string prompt) => Prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public int AddOption(string englishOption) => AddOption(englishOption, (v, next) => { });
        /// <summary>An option shown with its current value; choosing it is all it does.</summary>
        public int AddOption(string englishOption, string englishOptionValue) => AddOption(englishOption);
        internal string DefaultString { get; private set; }
        public void SetDefaultString(string defaultValue) => DefaultString = defaultValue;
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            var toggle = toggleValue;
            if (!IsOptionName(toggle.OffValue) || !IsOptionName(toggle.OnValue)) return 0;
            return AddOption(englishName, (v, next) =>
            {
                if (v == null) toggle.CurrentValue = !toggle.CurrentValue;
                else toggle.CurrentValue = Is(v, toggle.OnValue) || (!Is(v, toggle.OffValue) && bool.TryParse(v, out var b) && b);
            });
        }
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue)
        {
            var number = numberValue;
            return AddOption(englishName, (v, next) =>
            {
                var text = v ?? next();
                if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    number.CurrentValue = Math.Max(number.LowerLimit, Math.Min(number.UpperLimit, d));
            });
        }
        /// <summary>As in Rhino, an option name (or toggle value) is letters and numbers only: no spaces, periods or dashes.</summary>
        static bool IsOptionName(string name) => !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        /// <summary>The option's index (from 1), or 0 when Rhino would refuse its name.</summary>
        int AddOption(string name, Action<string, Func<string>> setter)
        {
            if (!IsOptionName(name)) return 0;
            var option = new CommandLineOption(_options.Count + 1, name);
            _options.Add(option);
            _setters.Add(setter);
            return option.Index;
        }
        public CommandLineOption Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;

        internal static bool Is(string token, string word) => string.Equals(token?.TrimStart('_'), word, StringComparison.OrdinalIgnoreCase);

        /// <summary>Reads the next token; answers Enter, Cancel and options, and hands any other token back.</summary>
        internal string NextAnswer(out GetResult handled)
        {
            handled = GetResult.NoResult;
            var token = Host.NextToken();
            if (token == null || Is(token, "Cancel") || Is(token, "Escape")) { handled = GetResult.Cancel; return null; }
            if (Is(token, "Enter")) { handled = _acceptNothing ? GetResult.Nothing : GetResult.Cancel; return token; }
            var name = token.TrimStart('_');
            var eq = name.IndexOf('=');
            var optionName = eq > 0 ? name.Substring(0, eq) : name;
            var index = _options.FindIndex(o => string.Equals(o.EnglishName, optionName, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _option = _options[index];
                _setters[index](eq > 0 ? name.Substring(eq + 1).TrimStart('_') : null, Host.NextToken);
                handled = GetResult.Option;
                return null;
            }
            return token;
        }

        public void Dispose() { }

        public Commands.Result CommandResult()
        {
            switch (Result)
            {
                case GetResult.Cancel: return Commands.Result.Cancel;
                case GetResult.Nothing: return Commands.Result.Nothing;
                case GetResult.NoResult: return Commands.Result.Failure;
                default: return Commands.Result.Success;
            }
        }
    }

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _picked = new List<ObjRef>();
        bool _preSelect = true, _usedPreselection;
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// Stored but never read by GetMultiple or Accepts in this stub, so picking a grouped
        /// object adds only that object; in Rhino, when this is set, picking one member picks its
        /// whole group.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool SubObjectSelect { get; set; } = true;
        public bool ReferenceObjectSelect { get; set; } = true;
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;
        /// <summary>
        /// Both do nothing in this stub: the picked list is never cleared on entry and nothing is
        /// highlighted. In Rhino they control clearing the picked objects on entry and highlighting
        /// the picked objects.
        /// </summary>
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnableHighlight(bool enable) { }
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        /// <summary>True when the object may be picked here: selectable, and of the filtered kind (a one-face Brep
        /// passes a Surface filter, a Brep of more faces a polysurface filter; an extrusion passes as its Brep, as in Rhino).</summary>
        protected virtual bool Accepts(RhinoObject obj)
        {
            if (obj == null || !obj.IsSelectable() || (!ReferenceObjectSelect && obj.IsReference)) return false;
            if ((obj.ObjectType & GeometryFilter) != 0) return true;
            var b = obj.Geometry as Brep ?? (obj.Geometry as Extrusion)?.ToBrep();
            return b != null && (GeometryFilter & (b.ObjectType | (b.Faces.Count == 1 ? ObjectType.Surface : ObjectType.PolysrfFilter))) != 0;
        }

        public GetResult Get() => GetMultiple(1, 1);
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && !_usedPreselection && _picked.Count == 0)
            {
                _usedPreselection = true;
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (pre.Count > 0)
                {
                    _picked.AddRange(pre.Take(maximumNumber > 0 ? maximumNumber : pre.Count).Select(o => new ObjRef(o)));
                    return Result = GetResult.Object;
                }
            }
            while (true)
            {
                var token = NextAnswer(out var handled);
                if (handled == GetResult.Option || (handled == GetResult.Cancel && token == null)) return Result = handled;
                if (Is(token, "Enter"))
                {
                    if (_picked.Count > 0 && _picked.Count >= minimumNumber) return Result = GetResult.Object;
                    return Result = handled;
                }
                var obj = Guid.TryParse(token, out var id) ? doc.Objects.FindId(id) : null;
                if (!Accepts(obj)) { RhinoApp.WriteLine("Not an object that can be picked here: " + token); continue; }
                if (_picked.All(p => p.ObjectId != obj.Id)) _picked.Add(new ObjRef(obj));
                if (maximumNumber > 0 && _picked.Count >= maximumNumber) return Result = GetResult.Object;
            }
        }
    }

    public class GetNumber : GetBaseClass
    {
        double? _default;
        double _number, _lower = double.MinValue, _upper = double.MaxValue;
        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;
        /// <summary>
        /// The strict flag is ignored here, so the limit itself is always accepted, because Get
        /// checks d &gt;= _lower. In Rhino, a true flag excludes the limit.
        /// </summary>
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) => _lower = lowerLimit;
        /// <summary>
        /// As with the lower limit, the strict flag is ignored, and a number equal to the upper
        /// limit is always accepted.
        /// </summary>
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) => _upper = upperLimit;
        public double Number() => _number;
        public GetResult Get()
        {
            while (true)
            {
                var token = NextAnswer(out var handled);
                if (handled == GetResult.Option || (handled == GetResult.Cancel && token == null)) return Result = handled;
                if (Is(token, "Enter"))
                {
                    if (_default.HasValue) { _number = _default.Value; return Result = GetResult.Number; }
                    return Result = handled;
                }
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= _lower && d <= _upper)
                {
                    _number = d;
                    return Result = GetResult.Number;
                }
                RhinoApp.WriteLine("Not a number in range: " + token);
            }
        }
    }

    /// <summary>A prompt that only offers options: an option name sets it, Enter ends (when accepted).</summary>
    public class GetOption : GetBaseClass
    {
        /// <summary>
        /// Does nothing in this stub. Here Enter ends the prompt with Nothing only when
        /// AcceptNothing was enabled; otherwise NextAnswer turns Enter into Cancel. In Rhino, this
        /// call lets Enter finish the option prompt.
        /// </summary>
        public void AcceptEnterWhenDone(bool enable) { }
        public GetResult Get()
        {
            while (true)
            {
                var token = NextAnswer(out var handled);
                if (handled != GetResult.NoResult) return Result = handled;
                RhinoApp.WriteLine("Not an option here: " + token);
            }
        }
    }

    /// <summary>A point prompt: "x,y,z" (or "x,y").</summary>
    public class GetPoint : GetBaseClass
    {
        Point3d _point;
        /// <summary>Not raised: nothing is drawn while a point is typed.</summary>
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        /// <summary>
        /// Ignored in this stub, because nothing is drawn while a point is typed. In Rhino, the
        /// base point anchors a rubber-band line to the cursor and can show the distance in the
        /// status bar.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public Point3d Point() => _point;
        public GetResult Get()
        {
            while (true)
            {
                var token = NextAnswer(out var handled);
                if (handled != GetResult.NoResult) return Result = handled;
                var parts = token.Split(',');
                var values = parts.Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
                if ((parts.Length == 2 || parts.Length == 3) && !values.Any(double.IsNaN))
                {
                    _point = new Point3d(values[0], values[1], parts.Length == 3 ? values[2] : 0);
                    return Result = GetResult.Point;
                }
                RhinoApp.WriteLine("Not a point: " + token);
            }
        }
    }

    /// <summary>A line from two point prompts; a zero-length line only when accepted.</summary>
    public class GetLine
    {
        public bool AcceptZeroLengthLine { get; set; }
        public string FirstPointPrompt { get; set; }
        public Commands.Result Get(out Line line)
        {
            line = new Line(Point3d.Unset, Point3d.Unset);
            var first = new GetPoint();
            first.SetCommandPrompt(FirstPointPrompt ?? "Start of line");
            if (first.Get() != GetResult.Point) return first.CommandResult();
            while (true)
            {
                var second = new GetPoint();
                second.SetCommandPrompt("End of line");
                if (second.Get() != GetResult.Point) return second.CommandResult();
                line = new Line(first.Point(), second.Point());
                if (AcceptZeroLengthLine || line.Length > 0) return Commands.Result.Success;
                RhinoApp.WriteLine("The line has no length.");
            }
        }
    }

    public class GetPointDrawEventArgs : Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoDoc doc, Point3d currentPoint) : base(doc, null, new Display.DisplayPipeline()) { CurrentPoint = currentPoint; }
        public Point3d CurrentPoint { get; }
    }

    /// <summary>A string: the next token as typed.</summary>
    public class GetString : GetBaseClass
    {
        string _string;
        public string StringResult() => _string;
        public GetResult Get()
        {
            var token = NextAnswer(out var handled);
            if (handled != GetResult.NoResult) return Result = handled;
            _string = token;
            return Result = GetResult.String;
        }
    }
}
