using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Input;

namespace Jalvovik.WMS.Interfaces
{
    /// <summary>
    /// Collects the keystrokes a keyboard-wedge scanner types and hands the barcode to the callback
    /// when Return arrives.
    /// </summary>
    public class BarcodeReaderInterface
    {
        char lastKeyDown;
        bool UseKeyboard;
        bool shouldUppercase = false;

        int _lastKeystroke = Environment.TickCount;
        List<char> _barcode = new List<char>(1);
        System.Func<System.String, System.Threading.Tasks.Task> OnBarcodeReadCompleted;
        public BarcodeReaderInterface(Func<String, System.Threading.Tasks.Task> action)
        {
            OnBarcodeReadCompleted = action;
        }

        public async void BarcodeReader_KeyUp(object sender, KeyEventArgs e)
        {
            // Keys are ignored while manual reading is on.
            if (App.IsManualRead) return;
            // A key-up must match the last key-down, or the buffer is discarded. LeftShift is
            // exempt, so that its release after the letter keeps the buffer.
            if (lastKeyDown != (UInt16)e.Key || lastKeyDown == '\0')
            {
                if (e.Key != Key.LeftShift)
                {
                    lastKeyDown = '\0';
                    _barcode.Clear();
                    return;
                }
            }

            // Keys further apart than BarcodeReaderSpeed milliseconds restart the buffer. A
            // missing or non-numeric setting gives 0, so any gap restarts it.
            int elapsedSinceLastKeystroke = Environment.TickCount - _lastKeystroke;
            int readerSpeed;
            int.TryParse(ConfigurationManager.AppSettings["BarcodeReaderSpeed"], out readerSpeed);
            if (elapsedSinceLastKeystroke > readerSpeed)
            {
                _barcode.Clear();
            }

            if (e.Key != Key.Return)
            {
                if (e.Key == Key.LeftShift)
                {
                    // Shift is marked on key-down and applies to the next character only; its
                    // release ends it.
                    shouldUppercase = false;
                }
                else
                {
                    char letter = (shouldUppercase == true) ? char.ToUpper(KeyboardInterface.GetCharFromKey(e.Key)) : KeyboardInterface.GetCharFromKey(e.Key);
                    shouldUppercase = false;
                    _barcode.Add(letter);  //Fill in empty code after converting keysCode to its ASCII representation value
                }
            }

            // Return with an empty buffer does nothing. The buffer is cleared only after the
            // callback finishes.
            if (e.Key == Key.Return && _barcode.Count > 0)
            {
                string fullBarcode = new string(_barcode.ToArray()).Trim();
                Console.WriteLine(fullBarcode);
                if (OnBarcodeReadCompleted != null)
                    await OnBarcodeReadCompleted(fullBarcode);
                _barcode.Clear();
            }
            _lastKeystroke = Environment.TickCount;
        }
        public void BarcodeReader_KeyDown(object sender, KeyEventArgs e)
        {
            if (App.IsManualRead) return;
            lastKeyDown = (char)e.Key;
            if (e.Key == Key.LeftShift) shouldUppercase = true;
        }
    }
}
