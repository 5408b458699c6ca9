using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VetLabUtils;
using Xunit;

//Utils keeps its state in static fields, and the dialogs need one thread at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VetLabUtils.Tests
{
    static class Supply
    {
        //the example's plain test list (its date: 2026-12-01 08:00:00)
        public static readonly string List = File.ReadAllText("testlist.txt");

        //points Utils's supply file and its backup at a new, empty folder
        public static void UseNewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vetlab-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Utils.supplyEtx = Path.Combine(folder, "kutyasupply.etx");
            Utils.saveSupply = Utils.supplyEtx + "_save";
        }

        public static void Write(string path, string plainList)
        {
            File.WriteAllText(path, Encrypt.EncryptString(plainList, Utils.supplyJelszo));
        }
    }

    //answers the dialogs that a call opens, as ../shared/NOTES.md says
    static class Dialogs
    {
        //gives the titles of the dialogs, in turn; a dialog beyond the answers is cancelled
        public static List<string> Answer(Action call, params Action<Form>[] answers)
        {
            List<string> titles = new List<string>();
            Queue<Action<Form>> next = new Queue<Action<Form>>(answers);
            Form answered = null;
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (form == null || form == answered)
                    {
                        return;
                    }
                    answered = form;
                    titles.Add(form.Text);
                    //answered after the tick: the timer does not tick again while a dialog that the answer opens is up
                    form.BeginInvoke(next.Count > 0 ? next.Dequeue() : Cancel, form);
                };
                timer.Start();
                call();
            }
            return titles;
        }

        public static void Ok(Form form)
        {
            form.DialogResult = DialogResult.OK;
        }

        static void Cancel(Form form)
        {
            form.DialogResult = DialogResult.Cancel;
        }

        //the save dialog: types the file name and clicks Save
        public static Action<Form> SaveAs(string path)
        {
            return form =>
            {
                List<Control> controls = Descendants(form).ToList();
                controls.OfType<ComboBox>().First(box => box.Focused).Text = path;
                controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
            };
        }

        static IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }
    }
}
