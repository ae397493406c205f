/*
 * Shows a modal message dialog with up to three buttons, through static Show overloads that create
 * one instance from a prefab on demand. Each Show pushes a Node under a new token and displays it.
 * Hide(token) removes that node and, if it was on top, redisplays the one beneath it, so a newer
 * dialog covers an older one until it closes. The GameDialog modal state is set when the first
 * dialog opens and cleared once the stack empties; its end callback deactivates the object. An
 * optional delay closes a dialog automatically through its last button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Caldavo;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class GameDialog : MonoBehaviour
    {
        public XPanel Panel;
        public Text Text;
        public ProxyButton[] Buttons;
        /// <summary>
        /// Counter behind the handles returned by Show; it is incremented before use, so handles
        /// start at 1, and -1 from Show means no instance was available.
        /// </summary>
        private int token;
        private static GameDialog instance;
        /// <summary>
        /// Open dialogs in the order they were shown; the last entry is the one on screen.
        /// </summary>
        private List<Node> stack = new List<Node>();

        private class ButtonDesc
        {
            public string Text;
            public Action<int> Action;

            public ButtonDesc(string text, Action<int> action)
            {
                this.Text = text;
                this.Action = action;
            }
        }

        private class Node
        {
            public int Token;
            public string Text;
            public float Opacity;
            public ButtonDesc[] Buttons;

            public Node(int token, string text, float opacity, ButtonDesc[] buttons)
            {
                this.Token = token;
                this.Text = text;
                this.Opacity = opacity;
                this.Buttons = buttons;
            }
        }

        /// <summary>
        /// Returns true when an instance already exists in the scene, otherwise instantiates the
        /// prefab. Returns false when the prefab is missing or instantiation yields null, which
        /// Show reports as -1.
        /// </summary>
        private static bool tryCreateInstance()
        {
            if (!instance.ExistsInScene())
            {
                if (!XDebug.Verify(GameDatabase.Instance.prefabs.GameDialog != null)) {
                    return false;
                }

                GameDialog.instance = GameObject.Instantiate(GameDatabase.Instance.prefabs.GameDialog);

                if (!XDebug.Verify(GameDialog.instance != null)) {
                    return false;
                }
            }

            return true;
        }

        public static int Show(string text, float autoHideDelay = 0f, float opacity = -1f)
        {
            if (!GameDialog.tryCreateInstance())
            {
                return -1;
            }

            return GameDialog.instance.show(text, autoHideDelay, opacity);
        }

        public static int Show(string text,
            string button1text,
            Action<int> button1action = null,
            float autoHideDelay = 0f,
            float opacity = -1f)
        {
            if (!GameDialog.tryCreateInstance())
            {
                return -1;
            }

            return GameDialog.instance.show(text, autoHideDelay, opacity,
                new ButtonDesc[] { new ButtonDesc(button1text, button1action) });
        }

        /// <summary>
        /// The two- and three-button overloads take opacity before autoHideDelay, the reverse of
        /// the overloads above, so positional arguments differ between them.
        /// </summary>
        public static int Show(string text,
            string button1text,
            Action<int> button1action,
            string button2text,
            Action<int> button2action = null,
            float opacity = -1f,
            float autoHideDelay = 0f)
        {
            if (!GameDialog.tryCreateInstance())
            {
                return -1;
            }

            return GameDialog.instance.show(text, autoHideDelay, opacity,
                new ButtonDesc[] {
                    new ButtonDesc(button1text, button1action),
                    new ButtonDesc(button2text, button2action)
                });
        }

        public static int Show(string text, 
            string button1text, 
            Action<int> button1action, 
            string button2text, 
            Action<int> button2action, 
            string button3text,
            Action<int> button3action = null, 
            float opacity = -1f,
            float autoHideDelay = 0f)
        {
            if (!GameDialog.tryCreateInstance())
            {
                return -1;
            }

            return GameDialog.instance.show(text, autoHideDelay, opacity,
                new ButtonDesc[] { 
                    new ButtonDesc(button1text, button1action), 
                    new ButtonDesc(button2text, button2action),
                    new ButtonDesc(button3text, button3action)
                });
        }

        public static int ShowOk(string text, Action onOk = null)
        {
            // The OK button closes its own dialog through the token handed to button actions, then
            // runs onOk if one was given.
            Action<int> action = Hide;

            if (onOk != null)
            {
                action = (int token) => { Hide(token); onOk(); };
            }
            return GameDialog.Show(text, Localization.Get("OK"), action);
        }

        public static void Hide(int token)
        {
            if (GameDialog.instance != null)
            {
                GameDialog.instance.hide(token);
            }
        }

        private void hide(int token)
        {
            // An unknown or already-hidden token leaves the stack unchanged, but the empty-stack
            // check below still runs.
            int index = stack.FindIndex(node => node.Token == token);
            if (index >= 0)
            {
                this.stack.RemoveAt(index);
                // The display is refreshed only when the removed node was on top, meaning its
                // index now equals Count. Example: from [1,2,3], hiding 3 shows 2, while hiding 2
                // leaves 3 on screen.
                if (index >= this.stack.Count && index > 0)
                {
                    this.setup(this.stack[index - 1]);
                }
            }

            if (this.stack.Count <= 0)
            {
                if (XDebug.Verify(Panel != null))
                {
                    Panel.Hide();
                }

                ModalStates.Instance.Clear(ModalState.GameDialog);
            }
        }

        private void setup(Node node)
        {
            if (XDebug.Verify(Text != null))
            {
                Text.text = node.Text;
                if (XDebug.Verify(Panel != null))
                {
                    // Opacity at or below zero (the default -1) keeps whatever alpha the panel
                    // already has, which may be left over from an earlier node.
                    if (node.Opacity > 0)
                    {
                        Panel.ImageColor = new Color(Panel.ImageColor.r, Panel.ImageColor.g, Panel.ImageColor.b, node.Opacity);
                    }
                }
            }

            // A node needs at most as many buttons as there are slots, since slots are indexed by
            // button position.
            XDebug.Verify(node.Buttons == null || node.Buttons.Length <= Buttons.Length);
            if (node.Buttons != null)
            {
                for (int i = 0; i < node.Buttons.Length; ++i)
                {
                    if (XDebug.Verify(Buttons[i] != null))
                    {
                        Buttons[i].gameObject.SetActive(true);
                        Buttons[i].Text = node.Buttons[i].Text;
                        if (node.Buttons[i].Action != null)
                        {
                            var buttonAction = node.Buttons[i].Action;
                            // The action is copied to a local so the closure calls this button's
                            // action with this node's token.
                            ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => { buttonAction(node.Token); });
                        }
                        else
                        {
                            int tok = node.Token;
                            // A button without an action simply hides its own dialog.
                            ProxyButton.VerifySetButtonClickHandler(Buttons[i], () => { defaultButtonClick(tok); });
                        }
                    }
                }
            }

            // Deactivates the slots beyond this node's buttons and clears their handlers, so a
            // previous node's handlers cannot fire.
            for (int i = (node.Buttons == null ? 0 : node.Buttons.Length); i < Buttons.Length; ++i)
            {
                if (XDebug.Verify(Buttons[i] != null))
                {
                    Buttons[i].gameObject.SetActive(false);
                    ProxyButton.VerifySetButtonClickHandler(Buttons[i], null);
                }
            }
        }

        private int show(string text, float autoHideDelay, float opacity, ButtonDesc[] buttons = null)
        {
            ++this.token;
            this.gameObject.SetActive(true);
            // The modal state is set once for the whole stack; onModalEnd runs when it is cleared
            // after the last hide.
            if (!ModalStates.Instance.IsActive(ModalState.GameDialog))
            {
                ModalStates.Instance.Set(ModalState.GameDialog, null, this.onModalEnd);
            }

            Node node = new Node(this.token, text, opacity, buttons);
            this.stack.Add(node);

            this.setup(node);

            if (XDebug.Verify(Panel != null))
            {
                Panel.Show(false);
            }

            if (autoHideDelay > 0f)
            {
                // Passes the current token so the coroutine targets this dialog even if newer ones
                // are shown before it fires.
                this.StartCoroutine(this.hideAfterDelay(autoHideDelay, this.token));
            }

            GlobalSingleton<AudioData>.Instance.UiNotificationHigh?.Play2D(0f, -1f, 1f, 0f);

            return this.token;
        }

        private IEnumerator hideAfterDelay(float delay, int tok)
        {
            yield return new WaitForSeconds(delay);

            int index = this.stack.FindIndex(n => n.Token == tok);
            if (index < 0)
            {
                yield break;
            }

            // A covered dialog is not on screen, so its last button's action runs directly with
            // its token; without an action the dialog is just hidden.
            if (index < this.stack.Count - 1)
            {
                // A covered entry runs its own last button's action without touching the shown one.
                ButtonDesc[] descs = this.stack[index].Buttons;
                if (descs != null && descs.Length > 0 && descs[descs.Length - 1].Action != null)
                {
                    descs[descs.Length - 1].Action(tok);
                }
                else
                {
                    Hide(tok);
                }
                yield break;
            }

            bool buttonClicked = false;
            // For the top dialog, the last active button slot receives a pointer click with no
            // event data, so its click handler runs. If no slot is active, the dialog is hidden
            // directly.
            for (int i = this.Buttons.Length - 1; i >= 0; --i)
            {
                if (this.Buttons[i].gameObject.activeSelf)
                {
                    this.Buttons[i].Instance.OnPointerClick(null);
                    buttonClicked = true;
                    break;
                }
            }

            if (!buttonClicked)
            {
                Hide(tok);
            }
        }

        private void defaultButtonClick(int tok)
        {
            Hide(tok);
        }

        private void onModalEnd()
        {
            // Deactivating the object also stops any pending auto-hide coroutines.
            this.gameObject.SetActive(false);
        }
    }
}
