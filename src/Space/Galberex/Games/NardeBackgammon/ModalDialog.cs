/*
 * Shows a message with OK and an optional Cancel. Either button hides the dialog and calls the
 * callback from the last ShowDialog, with true for OK and false for Cancel, so ShowDialog must run
 * before either button is used.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Space.Galberex.Games.NardeBackgammon
{
    public class ModalDialog : MonoBehaviour
    {
        public Text messageText;
        public Text okButtonText;
        public GameObject cancelButton;

        private Action<bool> onClose;

        public void ShowDialog(string message, Action<bool> onClose, bool showCancel, string okText)
        {
            this.onClose = onClose;
            messageText.text = message;
            okButtonText.text = okText;
            cancelButton.SetActive(showCancel);
            gameObject.SetActive(true);
        }

        public void HideDialog()
        {
            gameObject.SetActive(false);
        }

        public void OnOkButton()
        {
            HideDialog();
            onClose(true);
        }

        public void OnCancelButton()
        {
            HideDialog();
            onClose(false);
        }
    }
}
