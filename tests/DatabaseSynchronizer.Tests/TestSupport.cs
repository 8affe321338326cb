using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseSynchronizer.Tests
{
    /// <summary>
    /// Reaches the forms' private controls and handlers, answers the message boxes they open, and
    /// seeds registry values for one test.
    /// </summary>
    internal static class TestSupport
    {
        internal const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        internal static T Field<T>(object owner, string name)
        {
            Type type = owner as Type ?? owner.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return (T)field.GetValue(owner is Type ? null : owner);
        }

        internal static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(owner, value);
        }

        internal static object Call(object owner, string name, params object[] args)
        {
            Type type = owner as Type ?? owner.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                return method.Invoke(owner is Type ? null : owner, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Clicks the named button of the next message box, and counts the boxes answered.
        /// </summary>
        internal static Func<int> AnswerMessageBoxes(string button)
        {
            int answered = 0;
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Button target = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    if (target != null)
                    {
                        answered++;
                        target.PerformClick();
                    }
                }
            };
            timer.Start();
            return () => { timer.Stop(); return answered; };
        }

        /// <summary>
        /// The main window as Program starts it, shown.
        /// </summary>
        internal static frmMain ShowMainWindow()
        {
            frmMain window = new frmMain();
            window.Show();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Approves the close question first, so that disposing the window asks nothing.
        /// </summary>
        internal static void CloseQuietly(frmMain window)
        {
            SetField(window, "closeApproved", true);
            window.Dispose();
        }

        /// <summary>
        /// Sets a value under HKLM for the length of a test and puts the old state back after it.
        /// </summary>
        internal static IDisposable SeedRegistry(string subkey, string name, object value)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(subkey);
            object old = key.GetValue(name);
            if (value == null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);
            return new Restore(() =>
            {
                if (old == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, old);
                key.Close();
            });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            internal Restore(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }
}
