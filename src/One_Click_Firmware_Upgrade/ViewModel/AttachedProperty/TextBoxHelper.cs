/*
 * An attached string property that pushes its value into a TextBox. On each change it copies the
 * value into Text and scrolls to the end, so the newest appended lines stay in view. On any other
 * target the callback does nothing. The default value is null, and the property binds one-way
 * unless a binding says otherwise.
 */
using System.Windows;
using TextResources;
using TextBox = System.Windows.Controls.TextBox;

namespace One_Click_Firmware_Upgrade.ViewModel.AttachedProperty
{
    public class TextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty TextBoxTextProperty = DependencyProperty.RegisterAttached(StringTable.GetString107(), typeof(string), typeof(TextBoxHelper), new PropertyMetadata(null, (a, b) =>
        {
            if (a is TextBox textBox)
            {
                string txt = GetTextBoxText(textBox);
                textBox.Text = txt;
                textBox.ScrollToEnd();
            }
        }));

        public static string GetTextBoxText(DependencyObject obj)
        {
            return (string)obj.GetValue(TextBoxTextProperty);
        }

        public static void SetTextBoxText(DependencyObject obj, string value)
        {
            obj.SetValue(TextBoxTextProperty, value);
        }
    }
}
