// The example host: it plays the frontend's part for one plug-in. It loads the plug-in's assembly,
// creates its entry class (a Form or Control is shown in the host window), then runs the commands
// read from standard input, one a line, and prints what comes back:
//   Name arg ...        calls the public member Name (a method, or a property: get, or set with
//                       one argument); a dotted path reaches a member's member (Phone.Dial 123)
//   !dialog Name arg ...  calls a public member of the window shown on top (a dialog the plug-in opened)
//   !answer OK text     queues the answer (result and text) to the next system dialog
//   !setup              opens the frontend's setup window on the plug-in's setup pages
//   !click name         clicks the named control of a shown window
//   !text name          prints the named control's text (and on or off, for a skin button)
//   !key Escape         raises that key on the active window
//   !wait ms            waits, e.g. for events of a call that runs on
//   !say words          speaks into the speech engine stand-in's microphone
// Events that the plug-in raises to the frontend are printed as they come.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using valleza.Plugins;

class HostWindow : Form, ICFMain
{
    object entry;
    Type entryType;

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: ExampleHost <plug-in assembly> <entry class> [constructor arguments] < commands");
            return 2;
        }
        HostWindow host = new HostWindow();
        host.Text = "Example host";
        host.ClientSize = new Size(800, 480);
        host.entryType = Assembly.LoadFrom(args[0]).GetType(args[1], true);
        host.Load += delegate { host.Start(args.Skip(2).ToArray()); };
        // Commands begin once the window is on the screen and painted: its first paint then wipes none of their drawing.
        host.Shown += delegate { host.Update(); new Thread(host.ReadCommands) { IsBackground = true }.Start(); };
        CFSystemDialog.Shown += prompt => Print("dialog: " + prompt);
        Application.Run(host);
        return 0;
    }

    void Start(string[] constructorArgs)
    {
        if (!(entryType.IsAbstract && entryType.IsSealed))
        {
            ConstructorInfo ctor = entryType.GetConstructors().First(c => c.GetParameters().Count(p => p.ParameterType != typeof(ICFMain)) == constructorArgs.Length);
            entry = ctor.Invoke(Convert(ctor.GetParameters(), constructorArgs));
            Watch(entry);
            // The frontend hands its window to a plug-in that asks for it.
            if (entryType.GetMember("MainForm").Length > 0) Member(entryType, "MainForm", 1).Invoke(entry, null);
            Control control = entry as Control;
            if (control != null)
            {
                Form form = control as Form;
                if (form != null) { form.TopLevel = false; form.FormBorderStyle = FormBorderStyle.None; }
                control.Dock = DockStyle.Fill;
                Controls.Add(control);
                control.Show();
            }
        }
    }

    static readonly object outputLock = new object();

    static void Print(string line)
    {
        lock (outputLock) { Console.WriteLine(line); Console.Out.Flush(); }
    }

    /// <summary>Prints the events and host callbacks (delegate fields) of an object as they come.</summary>
    void Watch(object target)
    {
        foreach (EventInfo ev in target.GetType().GetEvents().Where(e => !e.DeclaringType.Namespace.StartsWith("System")))
            ev.AddEventHandler(target, Printer(ev.EventHandlerType, ev.Name));
        foreach (FieldInfo field in target.GetType().GetFields())
            if (typeof(Delegate).IsAssignableFrom(field.FieldType) && field.FieldType != typeof(Delegate))
                field.SetValue(target, Printer(field.FieldType, field.Name));
    }

    static Delegate Printer(Type delegateType, string name)
    {
        MethodInfo invoke = delegateType.GetMethod("Invoke");
        ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression call = Expression.Call(typeof(HostWindow).GetMethod("PrintEvent", BindingFlags.NonPublic | BindingFlags.Static),
            Expression.Constant(name),
            Expression.NewArrayInit(typeof(object), parameters.Where(p => p.Name != "sender").Select(p => Expression.Convert(p, typeof(object)))));
        if (invoke.ReturnType != typeof(void)) call = Expression.Block(call, Expression.Default(invoke.ReturnType));
        return Expression.Lambda(delegateType, call, parameters).Compile();
    }

    static void PrintEvent(string name, object[] args)
    {
        Print("event " + name + ": " + string.Join(", ", args.Where(a => !(a is Control)).Select(Format)));
    }

    static string Format(object value)
    {
        if (value == null) return "null";
        if (value is string || value is IFormattable || value.GetType().IsPrimitive) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        if (value is IEnumerable) return "[" + string.Join(", ", ((IEnumerable)value).Cast<object>().Select(Format)) + "]";
        if (value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object)) return value.ToString();
        IEnumerable<string> members = value.GetType().GetFields().Select(f => f.Name + "=" + Format(f.GetValue(value)))
            .Concat(value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + "=" + Format(p.GetValue(value, null))));
        return "{" + string.Join(", ", members) + "}";
    }

    void ReadCommands()
    {
        List<IAsyncResult> running = new List<IAsyncResult>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Print("> " + line);
            List<string> words = Split(line);
            if (words[0] == "!wait") { Thread.Sleep(int.Parse(words[1])); continue; }
            if (words[0] == "!say") { Say(string.Join(" ", words.Skip(1))); continue; }
            int modal = ModalCount();
            IAsyncResult call = BeginInvoke(new Action(() => Run(words)));
            // A call that opens a modal window, or waits for speech, returns later: go on with the next command.
            for (int i = 0; i < 100 && !call.IsCompleted && ModalCount() == modal; i++) Thread.Sleep(20);
            running.Add(call);
            // A command that closes a modal window: wait until the call that opened it has returned.
            for (int i = 0, open; i < 250 && (open = ModalCount()) >= 0 && running.Count(c => !c.IsCompleted) > open; i++) Thread.Sleep(20);
        }
        foreach (IAsyncResult call in running) call.AsyncWaitHandle.WaitOne();
        BeginInvoke(new Action(Close));
    }

    /// <summary>Speaks a phrase into the speech engine stand-in's microphone.</summary>
    static void Say(string phrase)
    {
        try
        {
            Type microphone = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("SpeechLib.Microphone")).First(t => t != null);
            microphone.GetMethod("Say").Invoke(null, new object[] { phrase });
        }
        catch (Exception e)
        {
            Print("! " + (e.InnerException ?? e).Message);
        }
    }

    /// <summary>The modal windows shown; -1 while the window's thread is busy in a call.</summary>
    int ModalCount()
    {
        IAsyncResult count = BeginInvoke(new Func<int>(() => Application.OpenForms.Cast<Form>().Count(f => f.Modal && f.Visible)));
        return count.AsyncWaitHandle.WaitOne(50) ? (int)EndInvoke(count) : -1;
    }

    static List<string> Split(string line)
    {
        List<string> words = new List<string>();
        StringBuilder word = null;
        bool quoted = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; if (word == null) word = new StringBuilder(); }
            else if (c == ' ' && !quoted) { if (word != null) words.Add(word.ToString()); word = null; }
            else (word = word ?? new StringBuilder()).Append(c);
        }
        if (word != null) words.Add(word.ToString());
        return words;
    }

    void Run(List<string> words)
    {
        try
        {
            string[] args = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "!click":
                    Control button = Find(args[0]);
                    if (button is IButtonControl) ((IButtonControl)button).PerformClick();
                    else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
                    return;
                case "!text":
                    Control control = Find(args[0]);
                    ListBox list = control as ListBox;
                    if (list != null) Print(args[0] + " = " + string.Join(Environment.NewLine + "  ", Enumerable.Range(0, list.Items.Count).Select(i => (i == list.SelectedIndex ? "> " : "") + list.GetItemText(list.Items[i]))));
                    else Print(args[0] + " = " + control.Text + (control is CheckBox ? (((CheckBox)control).Checked ? " (on)" : " (off)") : ""));
                    return;
                case "!answer":
                    CFSystemDialog.Answer((DialogResult)Enum.Parse(typeof(DialogResult), args[0], true), args.Length > 1 ? args[1] : "");
                    return;
                case "!setup":
                    Print("= " + new CFSetup((ICFInterfaceSetup)entry).ShowDialog());
                    return;
                case "!dialog":
                    Form top = Application.OpenForms.Cast<Form>().Last(f => f.Visible);
                    Call(top, top.GetType(), args[0], args.Skip(1).ToArray());
                    return;
                case "!key":
                    Form active = Application.OpenForms.Cast<Form>().Last(f => f.Visible);
                    KeyEventArgs key = new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), args[0]));
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(active, new object[] { key });
                    typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(active, new object[] { key });
                    return;
            }
            Call(entry, entryType, words[0], args);
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Print("! " + e.GetType().Name + ": " + e.Message);
        }
    }

    static Control Find(string name)
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().Reverse())
        {
            Control[] found = form.Controls.Find(name, true);
            if (found.Length > 0) return found[0];
        }
        throw new ArgumentException("no control " + name);
    }

    void Call(object target, Type type, string path, string[] args)
    {
        string[] names = path.Split('.');
        for (int i = 0; i < names.Length - 1; i++)
        {
            target = Member(type, names[i], 0).Invoke(target, new string[0]);
            type = target.GetType();
        }
        string name = names[names.Length - 1];
        MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Count(p => p.ParameterType != typeof(ICFMain)) == args.Length);
        if (method != null)
        {
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = Convert(parameters, args);
            object result = method.Invoke(target, values);
            string outs = string.Concat(parameters.Where(p => p.ParameterType.IsByRef).Select(p => "; " + p.Name + " = " + Format(values[p.Position])));
            Print("= " + (method.ReturnType == typeof(void) ? "(done)" : Format(result)) + outs);
            return;
        }
        Print("= " + Format(Member(type, name, args.Length).Invoke(target, args)));
    }

    /// <summary>A property or field: read with no argument, written with one (null: the host window).</summary>
    Func<object, string[], object> Member(Type type, string name, int count)
    {
        PropertyInfo property = type.GetProperty(name);
        FieldInfo field = type.GetField(name);
        if (property == null && field == null) throw new MissingMemberException(type.Name, name);
        Type valueType = property != null ? property.PropertyType : field.FieldType;
        return (target, args) =>
        {
            if (args != null && args.Length == 0) return property != null ? property.GetValue(target, null) : field.GetValue(target);
            object value = args == null ? this : ConvertText(args[0], valueType);
            if (property != null) property.SetValue(target, value, null); else field.SetValue(target, value);
            return value;
        };
    }

    object[] Convert(ParameterInfo[] parameters, string[] args)
    {
        object[] values = new object[parameters.Length];
        int next = 0;
        foreach (ParameterInfo p in parameters)
            values[p.Position] = p.ParameterType == typeof(ICFMain) ? this : ConvertText(args[next++], p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType);
        return values;
    }

    object ConvertText(string text, Type type)
    {
        if (text == "null") return null;
        if (type == typeof(Image))
        {
            // An image file, or a color name for a picture of that color the size of the window.
            if (System.IO.File.Exists(text)) return Image.FromFile(text);
            Bitmap picture = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (Graphics g = Graphics.FromImage(picture)) g.Clear(Color.FromName(text));
            return picture;
        }
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type.IsArray)
        {
            // Items separated by '|'.
            string[] items = text.Split('|');
            Array array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(ConvertText(items[i], type.GetElementType()), i);
            return array;
        }
        if (type == typeof(object)) return text;
        if (type.IsClass && type != typeof(string))
        {
            // An object of a class with public fields: "Field=value;Field=value".
            object value = Activator.CreateInstance(type);
            foreach (string[] pair in text.Split(';').Select(p => p.Split(new[] { '=' }, 2)))
            {
                FieldInfo field = type.GetField(pair[0]);
                field.SetValue(value, ConvertText(pair[1], field.FieldType));
            }
            return value;
        }
        return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
