/*
 * An attached string property whose value is treated as RTF text. It is registered to bind two-way
 * by default. Each time the value changes, the callback encodes the string as UTF-8, wraps the
 * bytes in a memory stream and loads them into the attached RichTextBox.
 */
using System.IO;
using System.Text;
using System.Windows;
using TextResources;

namespace One_Click_Firmware_Upgrade.ViewModel.AttachedProperty
{
    public class RichTextBoxHelper : DependencyObject
    {
        public static readonly DependencyProperty DocumentContentProperty = DependencyProperty.RegisterAttached(StringTable.GetString106(), typeof(string), typeof(RichTextBoxHelper), new FrameworkPropertyMetadata
        {
            BindsTwoWayByDefault = true,
            PropertyChangedCallback = (obj, e) =>
            {
                // This is a direct cast, so attaching the property to anything other than a
                // RichTextBox throws InvalidCastException.
                var richTextBox = (System.Windows.Controls.RichTextBox)obj;

                //convert string to stream
                string rtftext = GetDocumentContent(richTextBox);
                // If the property is set to null, GetBytes throws ArgumentNullException.
                byte[] byteArray = Encoding.UTF8.GetBytes(rtftext);
                var rtfstream = new MemoryStream(byteArray);
                try
                {
                    rtfstream.Position = 0;
                    // Selecting everything first makes Load replace the whole document instead of
                    // inserting at the caret.
                    richTextBox.SelectAll();
                    richTextBox.Selection.Load(rtfstream, DataFormats.Rtf);

                }
                finally
                {
                    rtfstream.Close();
                }
            }
        });

        public static string GetDocumentContent(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentContentProperty);
        }

        public static void SetDocumentContent(DependencyObject obj, string value)
        {
            obj.SetValue(DocumentContentProperty, value);
        }
    }
}
