// Stand-in for the frontend's system dialogs (CF_systemDisplayDialog). It takes the next answer
// queued with Answer, or else shows one modal dialog: the prompt (label "prompt"), a text box
// ("input") for the dialogs that ask for text, a list ("list") for those that offer items, and
// the buttons "ok" and "cancel". An answer to a list names an item by its text or its value.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using valleza.Plugins.CFControls;

namespace valleza.Plugins
{
    public enum CF_Dialogs
    {
        OK,
        Ok = OK,
        YesNo,
        FileOverwrite,
        /// <summary>Text input.</summary>
        KeyboardDialog,
        Keyboard = KeyboardDialog,
        KBRD = KeyboardDialog,
        TextBox = KeyboardDialog,
        CF_SIMPLEINPUT = KeyboardDialog,
        /// <summary>A path, entered as text.</summary>
        File,
        /// <summary>A choice of items.</summary>
        ListSelect,
        ListView = ListSelect,
        List = ListSelect,
        CF_ListViewDialog = ListSelect
    }

    public static class CFSystemDialog
    {
        private static readonly Queue<object[]> answers = new Queue<object[]>();

        /// <summary>Raised with each dialog's prompt as it is shown, or answered from the queue.</summary>
        public static event Action<string> Shown;

        /// <summary>Queues the answer to the next system dialog: its result and the text entered.</summary>
        public static void Answer(DialogResult result, string text)
        {
            lock (answers) answers.Enqueue(new object[] { result, text });
        }

        /// <summary>Shows a dialog; for a list, the item chosen gives the text and value.</summary>
        internal static DialogResult Show(CF_Dialogs dialog, string prompt, string defaultValue, string mode, out string resultText, out string resultValue, out CFListViewItem resultItem, CFListViewItem[] items)
        {
            if (Shown != null) Shown(prompt);
            DialogResult result;
            string answer;
            lock (answers)
            {
                object[] queued = answers.Count > 0 ? answers.Dequeue() : null;
                result = queued != null ? (DialogResult)queued[0] : DialogResult.None;
                answer = queued != null ? (string)queued[1] : null;
            }
            if (result == DialogResult.None) result = ShowOnScreen(dialog, prompt, defaultValue, mode, items, out answer);
            resultItem = items == null ? null : items.FirstOrDefault(i => i.text == answer || i.value == answer);
            resultText = resultItem != null ? resultItem.text : answer;
            resultValue = resultItem != null ? resultItem.value : answer;
            return result;
        }

        private static DialogResult ShowOnScreen(CF_Dialogs dialog, string prompt, string defaultValue, string mode, CFListViewItem[] items, out string answer)
        {
            using (Form form = new Form())
            {
                form.Name = "CF_systemDialog";
                form.Text = dialog.ToString();
                form.ClientSize = new Size(400, 240);
                form.Controls.Add(new Label { Name = "prompt", Text = prompt, Bounds = new Rectangle(8, 8, 384, 40) });
                TextBox input = new TextBox { Name = "input", Text = defaultValue, Bounds = new Rectangle(8, 52, 384, 24), Visible = dialog == CF_Dialogs.KeyboardDialog || dialog == CF_Dialogs.File };
                if (mode == "PASSWORD") input.PasswordChar = '*';
                form.Controls.Add(input);
                ListBox list = new ListBox { Name = "list", Bounds = new Rectangle(8, 52, 384, 140), Visible = items != null };
                if (items != null) list.Items.AddRange(items.Select(i => i.text).ToArray());
                form.Controls.Add(list);
                Button ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(232, 206, 76, 26) };
                Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(316, 206, 76, 26) };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                DialogResult result = form.ShowDialog();
                answer = items != null ? (string)list.SelectedItem : input.Text;
                return result;
            }
        }
    }
}
