// Stand-in for the frontend's system dialogs (CF_systemDisplayDialog). It takes the next answer
// queued with Answer, or else shows one modal dialog: the prompt (label "prompt"), a text box
// ("input") for the dialogs that ask for text, and the buttons "ok" and "cancel".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace valleza.Plugins
{
    public enum CF_Dialogs
    {
        OK,
        Ok = OK,
        YesNo,
        KeyboardDialog,
        CF_SIMPLEINPUT = KeyboardDialog
    }

    public static class CFSystemDialog
    {
        private static readonly Queue<object[]> answers = new Queue<object[]>();

        /// <summary>Queues the answer to the next system dialog: its result and the text entered.</summary>
        public static void Answer(DialogResult result, string text)
        {
            lock (answers) answers.Enqueue(new object[] { result, text });
        }

        internal static DialogResult Show(CF_Dialogs dialog, string prompt, string defaultValue, string mode, out string resultText, out string resultValue, out object resultObject)
        {
            resultObject = null;
            lock (answers)
            {
                if (answers.Count > 0)
                {
                    object[] answer = answers.Dequeue();
                    resultText = resultValue = (string)answer[1];
                    return (DialogResult)answer[0];
                }
            }
            using (Form form = new Form())
            {
                form.Name = "CF_systemDialog";
                form.Text = dialog.ToString();
                form.ClientSize = new Size(400, 120);
                form.Controls.Add(new Label { Name = "prompt", Text = prompt, Bounds = new Rectangle(8, 8, 384, 40) });
                TextBox input = new TextBox { Name = "input", Text = defaultValue, Bounds = new Rectangle(8, 52, 384, 24), Visible = dialog == CF_Dialogs.KeyboardDialog };
                if (mode == "PASSWORD") input.PasswordChar = '*';
                form.Controls.Add(input);
                Button ok = new Button { Name = "ok", Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(232, 86, 76, 26) };
                Button cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(316, 86, 76, 26) };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                DialogResult result = form.ShowDialog();
                resultText = resultValue = input.Text;
                return result;
            }
        }
    }
}
