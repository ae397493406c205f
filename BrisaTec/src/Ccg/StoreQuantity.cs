/*
 * Lets the player choose how many of an item to buy, through a digits-only text field and held
 * up/down spinner buttons, within what the balance can pay for. Show stores the buy button, price
 * and balance, resets the count to 1 and wires up the handlers, so it must run before any input
 * arrives. Typed values go through valueChanged and spinner steps go through updateSpinner. Both
 * write Count and then call updateButtons, which sets the buy button's total and enables or
 * disables each control. Holding a spinner button runs a coroutine whose step rate grows the
 * longer it is held.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreQuantity : XPanel
    {
        /// <summary>
        /// Belongs to the caller and is only set in Show; this class changes its text and whether
        /// it can be clicked.
        /// </summary>
        private ProxyButton BuyButton;
        public ProxyInputField Input;
        public ProxyButton SpinnerUp;
        public ProxyButton SpinnerDown;
        
        /// <summary>
        /// Steps per second at the moment a spinner button is pressed.
        /// </summary>
        public float SpinnerInitial = 2f;
        /// <summary>
        /// How fast the step rate grows while a spinner button stays held.
        /// </summary>
        public float SpinnerAcceleration = 1f;
        
        /// <summary>
        /// Time of the last spinner step, from which the next step size is measured.
        /// </summary>
        private float spinnerLast;
        private float spinnerVelocity;
        private Coroutine spinnerCoroutine;
        
        public int Count { get; set; }
        
        private int Price { get; set; }
        private int Balance { get; set; }
        
        public void Show(Currency currency, ProxyButton buyButton, int price, int balance)
        {
            BuyButton = buyButton;
            
            Price = price;
            Balance = balance;
            Count = 1;
            
            // Validate user input.
            if (XDebug.Verify(Input != null))
            {
                Input.Text = "1";
                Input.Instance.InputField.keyboardType = TouchScreenKeyboardType.NumberPad;
                Input.Instance.InputField.caretColor = Color.white;
                Input.Instance.onValidateInput = validateInput;
                ProxyInputField.VerifySetValueChangedHandler(Input, valueChanged);
            }
            
            // Add spinner button functionality.
            if (XDebug.Verify(SpinnerUp != null && SpinnerDown != null))
            {
                SpinnerUp.Instance.SetPointerDownAction(() =>
                {
                    onSpinnerButtonDown(1);
                });
                SpinnerUp.Instance.SetPointerUpAction(() =>
                {
                    onSpinnerButtonUp(1);
                });
                SpinnerDown.Instance.SetPointerDownAction(() =>
                {
                    onSpinnerButtonDown(-1);
                });
                SpinnerDown.Instance.SetPointerUpAction(() =>
                {
                    onSpinnerButtonUp(-1);
                });
            }
            
            updateButtons();
            
            Show(false);
        }
        
        /// <summary>
        /// Returning '\0' makes the input field drop the typed character, so only the digits 0 to 9
        /// get in.
        /// </summary>
        private char validateInput(string text, int charIndex, char inchar)
        {
            if (inchar >= '0' && inchar <= '9') return inchar; return '\0';
        }
        
        private void valueChanged(string value)
        {
            if (XDebug.Verify(Input != null && BuyButton != null))
            {
                // Entries longer than two digits are replaced with "99", and this call returns
                // without changing Count.
                if (value.Length > 2)
                {
                    Input.Instance.text = "99";
                    return;
                }
                
                int quantity;
                if (!int.TryParse(Input.Text, out quantity))
                {
                    quantity = 0;
                }
                
                // For example, with Price 30 and Balance 100, typing 5 costs 150, so the quantity
                // is clamped to 100/30 = 3. The text is rewritten to "3" and the method returns
                // before Count is stored.
                if (quantity*Price > Balance)
                {
                    quantity = XMath.Clamp(quantity, 0, Balance/Price);
                    if (quantity.ToString() != Input.Instance.text)
                    {
                        Input.Instance.text = quantity.ToString();
                        return;
                    }
                }

                Count = quantity;
                updateButtons();
            }
        }
        
        private void updateButtons()
        {
            // The purchase is allowed only for a positive count whose total fits in the balance.
            // The button also shows the total with thousands separators.
            ProxyButton.VerifySetButtonInteractable(BuyButton, Count > 0 && Price*Count <= Balance);
            if (XDebug.Verify(BuyButton != null))
            {
                BuyButton.Text = string.Format("{0:n0}", Price*Count);
            }
            
            if (XDebug.Verify(SpinnerDown != null))
            {
                bool interactable = Count > 1;
                // The state is changed only when it differs. Disabling a spinner also stops its
                // coroutine, so a held button halts at the limit.
                if (interactable && !SpinnerDown.Instance.Interactable)
                {
                    SpinnerDown.Instance.Interactable = true;
                }
                else if (!interactable && SpinnerDown.Instance.Interactable)
                {
                    stopSpinnerUpdate();
                    SpinnerDown.Instance.Interactable = false;
                }
            }
            
            if (XDebug.Verify(SpinnerUp != null))
            {
                // Up is enabled only if what is left covers one more unit. With Balance 100, Price
                // 30 and Count 3, the 10 left is below 30, so it is disabled.
                bool interactable = Balance - Price*Count >= Price;
                if (interactable && !SpinnerUp.Instance.Interactable)
                {
                    SpinnerUp.Instance.Interactable = true;
                }
                else if (!interactable && SpinnerUp.Instance.Interactable)
                {
                    stopSpinnerUpdate();
                    SpinnerUp.Instance.Interactable = false;
                }
            }
        }
        
        private void updateSpinner(int delta)
        {
            if (delta < 0) // Decrease count.
            {
                // The step is clamped so the count never falls below 1. With Count 3 and delta -5,
                // delta becomes -2.
                if (Count + delta < 1)
                {
                    delta = Count > 0 ? -(Count - 1) : 0;
                }
            }
            else if (delta > 0) // Increase count.
            {
                if ((Count + delta)*Price > Balance) // Not enough balance!
                {
                    if (XDebug.Verify(Price > 0))
                    {
                        // The step is cut to the number of whole units the remaining balance buys.
                        // With Count 3, Price 30 and Balance 100, the 10 left gives delta 0.
                        int quantity = Balance - Count*Price;
                        delta = quantity >= Price ? quantity/Price : 0;
                    }
                }
            }
            
            if (delta != 0)
            {
                Count += delta;
                
                if (XDebug.Verify(Input != null))
                {
                    Input.Text = Count.ToString();
                }
                
                updateButtons();
            }
        }
        
        private void stopSpinnerUpdate()
        {
            this.SafeStopCoroutine(ref spinnerCoroutine);
        }
        
        private void onSpinnerButtonDown(int delta)
        {
            // Timing is reset and one step is applied at once, so a quick tap moves the count by
            // exactly one before the repeating coroutine begins.
            spinnerLast = Time.time;
            spinnerVelocity = SpinnerInitial;
            
            stopSpinnerUpdate();
            updateSpinner(delta);
            
            this.SafeStartSingleCoroutine(ref spinnerCoroutine, spinnerUpdate(delta));
        }
        
        private void onSpinnerButtonUp(int delta)
        {
            stopSpinnerUpdate();
        }
        
        private IEnumerator spinnerUpdate(int delta)
        {
            for (;;)
            {
                // The step size is the rate times the time since the last step. At the initial
                // rate of 2, one step happens after 0.5 seconds. The time is reset only when a
                // step fires.
                float delay = Time.time - spinnerLast;
                float step = spinnerVelocity*delay;
                if (step >= 1)
                {
                    updateSpinner((int)step*delta);
                    
                    spinnerLast = Time.time;
                }
                
                // The rate grows by the time since the last step, not since the last frame, so it
                // rises faster while the next step is pending.
                spinnerVelocity += delay*SpinnerAcceleration;
                
                yield return null;
            }
        }
    }
}
