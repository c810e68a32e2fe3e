/*
 * On-screen keypad that appends each pressed button's caption to Result and deletes the last
 * character for BACK. Code mode, set by the parameterless constructor, accepts any sequence;
 * quantity mode limits entry to five characters and blocks a leading zero.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Jalvovik.WMS.UserControls.Sections.Utility
{
    /// <summary>
    /// Interaction logic for KeyPad.xaml
    /// </summary>
    public partial class KeyPad : UserControl
    {
        private bool _isCode;

        public KeyPad()
        {
            _isCode = true;
            InitializeComponent();
        }

        public KeyPad(decimal? quantity) 
        {
            InitializeComponent();

            // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 shows as 2
            // and 3.7 as 4.
            if (quantity != null)
                Result.Text = Convert.ToInt32(quantity).ToString();
        }
  
        private void button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button.CommandParameter.ToString() == "BACK")
            {
                if (!string.IsNullOrEmpty(Result.Text) && Result.Text.Length > 0)
                    Result.Text = Result.Text.Remove(Result.Text.Length - 1);
            }
            else
            {
                if (!_isCode)
                {
                    if (Result.Text != null && Result.Text.Length >= 5)
                        return;
                    if (string.IsNullOrEmpty(Result.Text) && button.Content.ToString() == "0")
                        return;
                }

                // A pre-filled 0 is replaced rather than extended, so pressing 7 gives 7, not 07.
                if (!_isCode && Result.Text == "0" && !string.IsNullOrEmpty(button.Content.ToString()))
                {
                    Result.Text = button.Content.ToString();
                    return;
                }
                Result.Text += button.Content.ToString();
            }
        }
    }
}
