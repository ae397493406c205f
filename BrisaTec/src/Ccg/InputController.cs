/*
 * Acts as a global input hub. It turns left mouse button state into pointer down and up events and
 * keeps hotkey bindings keyed by input name. Static helpers run those bindings against keys or
 * axes, with optional repeat rates. Subscribing to either pointer event enables the component so
 * Update polls the mouse each focused frame, and Init samples the button on start and enable. It
 * also holds per-platform gamepad mapping tables, picked by the running platform, and static
 * queries for mouse buttons and modifier keys.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class InputController : GlobalSingleton<InputController>
    {
        /// <summary>
        /// Each entry ties a gamepad input to an input identifier. Entries with a filterFn share
        /// one axis identifier and pick the sign of its value, so DpadUp and DpadDown both read
        /// Axis7Btn, one for values at or above 0 and one for values at or below 0.
        /// </summary>
        List<GamepadMapEntry> GamepadMapping_Xbox360_Windows = new List<GamepadMapEntry>()
        {
            new GamepadMapEntry() { input = EGamepadInput.ButtonA        , identifier = "0"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonB        , identifier = "1"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonX        , identifier = "2"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonY        , identifier = "3"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonL1       , identifier = "4"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonR1       , identifier = "5"   },
            new GamepadMapEntry() { input = EGamepadInput.ButtonL2       , identifier = "Axis9Btn" , filterFn = (float value) => value >= 0 },
            new GamepadMapEntry() { input = EGamepadInput.ButtonR2       , identifier = "Axis10Btn", filterFn = (float value) => value >= 0 },
            new GamepadMapEntry() { input = EGamepadInput.ButtonL3       , identifier = "8"    },
            new GamepadMapEntry() { input = EGamepadInput.ButtonR3       , identifier = "9"    },
            new GamepadMapEntry() { input = EGamepadInput.ButtonOptions  , identifier = "7"    },
            new GamepadMapEntry() { input = EGamepadInput.DpadUp         , identifier = "Axis7Btn" , filterFn = (float value) => value >= 0 },
            new GamepadMapEntry() { input = EGamepadInput.DpadDown       , identifier = "Axis7Btn" , filterFn = (float value) => value <= 0 },
            new GamepadMapEntry() { input = EGamepadInput.DpadLeft       , identifier = "Axis6Btn" , filterFn = (float value) => value <= 0 },
            new GamepadMapEntry() { input = EGamepadInput.DpadRight      , identifier = "Axis6Btn" , filterFn = (float value) => value >= 0 },

            // 360 & Xbox One

            new GamepadMapEntry() { input = EGamepadInput.LeftAxisX      , identifier = "AxisX"    },
            new GamepadMapEntry() { input = EGamepadInput.LeftAxisY      , identifier = "AxisY"    },
            new GamepadMapEntry() { input = EGamepadInput.RightAxisX     , identifier = "Axis4"    },
            new GamepadMapEntry() { input = EGamepadInput.RightAxisY     , identifier = "Axis5"    },
            new GamepadMapEntry() { input = EGamepadInput.DpadAxisX      , identifier = "Axis6"    },
            new GamepadMapEntry() { input = EGamepadInput.DpadAxisY      , identifier = "Axis7"    },
            new GamepadMapEntry() { input = EGamepadInput.LAxisUp        , identifier = "AxisYBtn" , filterFn = (float value) => value >=  0 },
            new GamepadMapEntry() { input = EGamepadInput.LAxisDown      , identifier = "AxisYBtn" , filterFn = (float value) => value <=  0 },
            new GamepadMapEntry() { input = EGamepadInput.LAxisLeft      , identifier = "AxisXBtn" , filterFn = (float value) => value <=  0 },
            new GamepadMapEntry() { input = EGamepadInput.LAxisRight     , identifier = "AxisXBtn" , filterFn = (float value) => value >=  0 },
            new GamepadMapEntry() { input = EGamepadInput.RAxisUp        , identifier = "Axis6Btn" , filterFn = (float value) => value >=  0 },
            new GamepadMapEntry() { input = EGamepadInput.RAxisDown      , identifier = "Axis6Btn" , filterFn = (float value) => value <=  0 },
            new GamepadMapEntry() { input = EGamepadInput.RAxisLeft      , identifier = "Axis5Btn" , filterFn = (float value) => value <=  0 },
            new GamepadMapEntry() { input = EGamepadInput.RAxisRight     , identifier = "Axi54Btn" , filterFn = (float value) => value >=  0 },
        };

        List<GamepadMapEntry> GamepadMapping_Switch = new List<GamepadMapEntry>()
        {
        };

        List<GamepadMapEntry> GamepadMapping_XboxOne = new List<GamepadMapEntry>()
        {
        };

        /// <summary>
        /// Member names become part of virtual input names through ToString in GetVirtualInputName,
        /// so renaming a member changes the name that is looked up.
        /// </summary>
        public enum EGamepadInput
        {
            ButtonA         = 0 ,
            ButtonB         = 1 ,
            ButtonX         = 2 ,
            ButtonY         = 3 ,
            ButtonL1        = 4 ,
            ButtonR1        = 5 ,
            ButtonL2        = 6 ,
            ButtonR2        = 7 ,
            ButtonL3        = 8 ,
            ButtonR3        = 9 ,
            ButtonOptions   = 10,
            DpadUp          = 11,
            DpadDown        = 12,
            DpadLeft        = 13,
            DpadRight       = 14,
            LeftAxisX       = 15,
            LeftAxisY       = 16,
            RightAxisX      = 17,
            RightAxisY      = 18,
            DpadAxisX       = 19,
            DpadAxisY       = 20,
            LAxisUp         = 21,
            LAxisDown       = 22,
            LAxisLeft       = 23,
            LAxisRight      = 24,
            RAxisUp         = 25,
            RAxisDown       = 26,
            RAxisLeft       = 27,
            RAxisRight      = 28,
        }

        /// <summary>
        /// A class rather than a struct, so the static handlers can update lastTrigger on the
        /// instance they are given, and the change carries over to the next frame when that
        /// instance is the one stored in hotkeyBindings.
        /// </summary>
        public class HotkeyBindingData
        {
            public UnityEngine.Object owner;
            public Action<float>      action;
            public HotkeyBindingDesc  desc;
            /// <summary>
            /// Time of the last firing in Time.time seconds; 0 means reset, which the axis handler
            /// reads as not yet fired during the current push.
            /// </summary>
            public float              lastTrigger;
        }

        /// <summary>
        /// triggerRate is firings per second while the input is held; a value of 0 or less turns
        /// repeating off.
        /// </summary>
        public struct HotkeyBindingDesc
        {
            public bool   triggerKeyUp;
            public bool   triggerKeyDown;
            public float  triggerRate;
        }

        struct GamepadMapEntry
        {
            public EGamepadInput input;
            public string        identifier;
            /// <summary>
            /// Null for plain buttons; for axis buttons it accepts values of one sign only.
            /// </summary>
            public Func<float, bool> filterFn;
        }

        /// <summary>
        /// Adding a handler sets enabled, so Update runs and the mouse is polled; removing a
        /// handler leaves the component enabled.
        /// </summary>
        public event EventHandler<EventArgs> OnPointerDown
        {
            add {
                onPointerDown += value;
                enabled = true;
            }
            remove {
                onPointerDown -= value;
            }
        }

        public event EventHandler<EventArgs> OnPointerUp
        {
            add {
                onPointerUp += value;
                enabled = true;
            }
            remove {
                onPointerUp -= value;
            }
        }

        event EventHandler<EventArgs> onPointerDown;
        event EventHandler<EventArgs> onPointerUp;

        /// <summary>
        /// Holds one binding per input key: SetHotkeyBinding replaces an existing binding, and
        /// ClearHotkeyBindings removes bindings by owner.
        /// </summary>
        Dictionary<string, HotkeyBindingData> hotkeyBindings = new Dictionary<string, HotkeyBindingData>();

        /// <summary>
        /// These match the pointer ids the Unity event system uses for the left, right and middle
        /// mouse buttons, while touches use ids from 0 up.
        /// </summary>
        public const int PointerIdLeft   = -1;
        public const int PointerIdRight  = -2;
        public const int PointerIdMiddle = -3;

        /// <summary>
        /// Mouse button 0 state from the last handled frame, used to raise each event only when the
        /// state changes.
        /// </summary>
        bool wasPointerDown;

        UnityEngine.Coroutine   updateJoystickStatusCoroutine;

        void Start()
        {
            Init();

            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateJoystickStatusCoroutine, updateJoystickStatus());
        }

        /// <summary>
        /// Resamples on enable, so a component enabled by a new pointer event subscriber starts
        /// from the current button state.
        /// </summary>
        void OnEnable()
        {
            Init();
        }

        void Init()
        {
            // Using the held state as the baseline means a button already down at start or enable
            // raises no down event, only the up event on release.
            wasPointerDown = Input.GetMouseButton(0);
        }

        // Hotkey Input System

        public void ClearAllHotkeyBindings()
        {
            hotkeyBindings.Clear();
        }

        public void SetHotkeyBinding(UnityEngine.Object owner, string inputKey, Action<float> action, HotkeyBindingDesc hotkeyBindingDesc)
        {
            // A different owner for the same key only logs a warning; the new binding still
            // replaces the old one below.
            if (hotkeyBindings.TryGetValue(inputKey, out HotkeyBindingData hotkeyBinding) && hotkeyBinding.owner != owner)
            {
                XDebug.LogWarning("Hotkey input binding for object {0} key {1} already bound to object {2}.", owner, inputKey, hotkeyBinding.owner);
            }

            // A new binding object is stored each time, so lastTrigger starts at 0 even when the
            // same owner rebinds the key.
            hotkeyBindings[inputKey] = new HotkeyBindingData()
            {
                owner       = owner,
                action      = action,
                desc        = hotkeyBindingDesc
            };
        }

        public void ClearHotkeyBindings(UnityEngine.Object owner)
        {
            // Keys are gathered first and removed after the loop, because changing a Dictionary
            // while enumerating it throws; the list is only created when something matches.
            List<string> removeHotkeys = null;

            foreach (var hotkeyBindingByInputKey in hotkeyBindings)
            {
                if (hotkeyBindingByInputKey.Value.owner == owner)
                {
                    if (removeHotkeys == null)
                    {
                        removeHotkeys = new List<string>();
                    }

                    removeHotkeys.Add(hotkeyBindingByInputKey.Key);
                }
            }

            if (removeHotkeys != null)
            {
                hotkeyBindings.RemoveAll(removeHotkeys);
            }
        }

        public static string GetVirtualInputName( int controllerIndex, EGamepadInput input ) {
            // For example, controller 1 and ButtonA give Joy1ButtonA.
            return "Joy" + controllerIndex + input.ToString();
        }

        public static Sprite GetSpriteForHotkeyHint( EGamepadInput gamepadInput )
        {
            // Looks up the resources entry for the running platform; when there is none, or for
            // any input other than the four face buttons, the result is null.
            var platformResources = GameDatabase.Platforms.Find((GameDatabase.PlatformResources value) => value.Platform == Application.platform );

            if (platformResources != null)
            {
                switch ( gamepadInput )
                {
                case EGamepadInput.ButtonA:
                    return platformResources.IconButtonA;

                case EGamepadInput.ButtonB:
                    return platformResources.IconButtonB;

                case EGamepadInput.ButtonX:
                    return platformResources.IconButtonX;

                case EGamepadInput.ButtonY:
                    return platformResources.IconButtonY;
                }
            }

            return null;
        }

        void Update()
        {
            // While unfocused, no events fire and wasPointerDown is kept, so a release that
            // happened in the meantime raises OnPointerUp on the first focused frame.
            if (!Application.isFocused)
            {
                return;
            }

            var isPointerDown = Input.GetMouseButton(0);

            // Down and up fire only on transitions, so holding the button raises one down event
            // rather than one per frame.
            if (!wasPointerDown && isPointerDown)
            {
                onPointerDown?.Invoke(this, EventArgs.Empty);

                wasPointerDown = true;
            }

            if (wasPointerDown && !isPointerDown)
            {
                onPointerUp?.Invoke(this, EventArgs.Empty);

                wasPointerDown = false;
            }
        }

        System.Collections.IEnumerator updateJoystickStatus()
        {
            yield break;
        }

        List<GamepadMapEntry> getGamepadMapping()
        {
            // Any platform not listed falls through to the Windows table by way of the default
            // label.
            switch (Application.platform)
            {
            case RuntimePlatform.XboxOne:
                return GamepadMapping_XboxOne;

            case RuntimePlatform.Switch:
                return GamepadMapping_Switch;

            default:
            case RuntimePlatform.WindowsPlayer:
                return GamepadMapping_Xbox360_Windows;
            }
        }

        /// <summary>
        /// Key down fires action(1) and stamps lastTrigger, and key up fires action(0). While the
        /// key is held and triggerRate is above 0, action(1) repeats once more than 1/triggerRate
        /// seconds have passed since the last firing: at rate 4, a press at 10.0 s repeats on the
        /// first frame after 10.25 s, then after 10.5 s. When the key is up or the rate is 0,
        /// lastTrigger goes back to 0.
        /// </summary>
        public static void HandleHotkeyKeyBinding(HotkeyBindingData hotkeyBinding, string inputName)
        {
            if (hotkeyBinding.desc.triggerKeyDown && Input.GetKeyDown( inputName ))
            {
                hotkeyBinding.lastTrigger = UnityEngine.Time.time;

                hotkeyBinding.action(1);
            }

            if (hotkeyBinding.desc.triggerKeyUp && Input.GetKeyUp( inputName ))
            {
                hotkeyBinding.action(0);
            }

            // The repeat check runs in the same frame as the key-down check, but the stamp just
            // made there keeps it from firing a second time.
            if (hotkeyBinding.desc.triggerRate > 0 && Input.GetKey( inputName ))
            {
                if ((hotkeyBinding.lastTrigger + (1f / hotkeyBinding.desc.triggerRate)) < UnityEngine.Time.time)
                {
                    hotkeyBinding.lastTrigger = UnityEngine.Time.time;

                    hotkeyBinding.action(1);
                    return;
                }
            }
            else
            {
                hotkeyBinding.lastTrigger = 0f;
            }
        }

        /// <summary>
        /// Treats an axis as held while its value is not about 0, and passes the value itself to
        /// the action. With triggerRate above 0 it fires at most once per 1/triggerRate seconds.
        /// With no rate it fires once per push, because lastTrigger stays nonzero until the axis
        /// returns to about 0 and resets it.
        /// </summary>
        public static void HandleHotkeyAxisBinding(HotkeyBindingData hotkeyBinding, float axisValue)
        {
            if (!Mathf.Approximately(axisValue, 0f))
            {
                if (hotkeyBinding.desc.triggerRate > 0)
                {
                    // After a reset lastTrigger is 0, so the first push fires as soon as Time.time
                    // exceeds one interval, which in practice means at once.
                    if ((hotkeyBinding.lastTrigger + (1f / hotkeyBinding.desc.triggerRate)) < UnityEngine.Time.time)
                    {
                        hotkeyBinding.lastTrigger = UnityEngine.Time.time;

                        hotkeyBinding.action(axisValue);
                    }
                }
                else if (Mathf.Approximately(hotkeyBinding.lastTrigger, 0f)) // trigger once
                {
                    hotkeyBinding.lastTrigger = UnityEngine.Time.time;

                    hotkeyBinding.action(axisValue);
                }
            }
            else
            {
                hotkeyBinding.lastTrigger = 0f;
            }
        }

        /// <summary>
        /// True for the left mouse button or for the first touch, whose pointer id is 0.
        /// </summary>
        public static bool IsLMBOrTap0(PointerEventData eventData)
        {
            return eventData.pointerId == PointerIdLeft || eventData.pointerId == 0;
        }

        public static bool IsRMB(PointerEventData eventData)
        {
            return eventData.pointerId == PointerIdRight;
        }

        /// <summary>
        /// Each modifier query checks both the left and the right key and reads the current held
        /// state.
        /// </summary>
        public static bool IsShiftModifier { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }

        public static bool IsControlModifier { get { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); } }

        public static bool IsAltModifier { get { return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); } }

        public static bool IsAppleModifier { get { return Input.GetKey(KeyCode.LeftApple) || Input.GetKey(KeyCode.RightApple); } }

        public static bool IsCommandModifier { get { return Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand); } }

        public static bool IsAnyModifier { get { return IsShiftModifier || IsControlModifier || IsAltModifier || IsAppleModifier || IsCommandModifier; } }

        /// <summary>
        /// Because it uses GetKeyDown, this is true only in the frame C goes down while Control is
        /// held, so holding both keys is reported once rather than every frame.
        /// </summary>
        public static bool IsControlC { get { return IsControlModifier && Input.GetKeyDown(KeyCode.C); } }
    }
}
