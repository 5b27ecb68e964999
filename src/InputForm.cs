/*
 * A modal dialog for editing a subscription link. It is created with a window title and the
 * current link, and the caller reads Value after ShowDialog returns. The Save and Cancel buttons
 * carry DialogResult values, so clicking either one closes the dialog with that result and no
 * click handler is needed.
 */
using System.Windows.Forms;
using NorviZa.Libs;

namespace NorviZa
{
    public class InputForm : Form
    {
        private TextBox box;
        /// <summary>
        /// Reads the text box directly on each access, so it returns whatever is typed there,
        /// including an edit the user then cancelled.
        /// </summary>
        public string Value { get { return box.Text; } }

        public InputForm(string title, string value)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Width = 560; Height = 176;
            BackColor = D.Card; ForeColor = D.Text; Font = T.F(10);
            Label lb = new Label();
            lb.Text = "Ссылка на подписку (base64 или список vless://)";
            lb.ForeColor = D.Dim; lb.Font = T.F(9); lb.SetBounds(20, 14, 500, 18);
            Controls.Add(lb);
            box = new TextBox();
            box.Text = value; box.SetBounds(20, 38, 504, 26);
            box.BackColor = D.Field; box.ForeColor = D.Text; box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = T.F(9.5f);
            Controls.Add(box);
            Button ok = new Button();
            ok.Text = "Сохранить"; ok.DialogResult = DialogResult.OK;
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            ok.BackColor = D.Text; ok.ForeColor = D.Ink; ok.Font = T.F(9.5f, true);
            ok.SetBounds(404, 86, 120, 34);
            Controls.Add(ok);
            Button no = new Button();
            no.Text = "Отмена"; no.DialogResult = DialogResult.Cancel;
            no.FlatStyle = FlatStyle.Flat; no.FlatAppearance.BorderColor = D.FieldLine; no.FlatAppearance.BorderSize = 1;
            no.BackColor = D.Side; no.ForeColor = D.Text; no.Font = T.F(9.5f);
            no.SetBounds(290, 86, 104, 34);
            Controls.Add(no);
            // Lets Enter act as Save and Escape act as Cancel anywhere in the dialog.
            AcceptButton = ok; CancelButton = no;
        }
    }
}
