using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Flap.Tests
{
    /// <summary>
    /// Runs the real FlapGame with an SDL virtual game controller on PlayerIndex.One. The test's
    /// script runs on its own thread, in step with the game: the game waits in Update while the
    /// script acts, and the script waits while the game runs the frames it asked for.
    /// </summary>
    public sealed class GameDriver : GameComponent
    {
        private readonly SemaphoreSlim _toScript = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _toGame = new SemaphoreSlim(0);
        private readonly Action<GameDriver> _script;
        private Exception _failure;
        private bool _scriptDone;
        private bool _gameEnded;
        private Action _onGameThread;

        public FlapGame Flap { get; private set; }

        /// <summary>True when the game ended Run by itself, before the script was over.</summary>
        public bool GameExited { get; private set; }

        public static string SaveFolder { get; } = Path.Combine(Path.GetTempPath(), "flap-tests-" + Environment.ProcessId);

        private GameDriver(FlapGame game, Action<GameDriver> script) : base(game)
        {
            Flap = game;
            _script = script;
        }

        /// <summary>
        /// Starts a fresh game, with nobody signed in and the saves in SaveFolder, runs the script
        /// and returns once Run has returned.
        /// </summary>
        public static GameDriver Run(Action<GameDriver> script, bool clearSaves = true)
        {
            if (clearSaves && Directory.Exists(SaveFolder))
            {
                Directory.Delete(SaveFolder, true);
            }
            Environment.SetEnvironmentVariable("FLAP_SAVE_DIR", SaveFolder);
            Gamer.SignedInGamers.Clear();
            // The game is not disposed: MonoGame cannot bring SDL's GL context or OpenAL back up
            // for a second game in the same process once the first has shut them down.
            FlapGame game = new FlapGame();
            GameDriver driver = new GameDriver(game, script);
            game.Components.Add(driver);
            VirtualPad.Attach();
            Thread thread = new Thread(driver.RunScript);
            thread.Start();
            try
            {
                game.Run();
            }
            finally
            {
                driver.GameExited = !driver._scriptDone;
                driver._gameEnded = true;
                driver._toScript.Release();
                thread.Join(TimeSpan.FromSeconds(10));
                VirtualPad.Detach();
                Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
            }
            if (driver._failure != null)
            {
                throw new Exception("Script failed", driver._failure);
            }
            return driver;
        }

        private void RunScript()
        {
            _toScript.Wait();
            try
            {
                if (!_gameEnded)
                {
                    _script(this);
                }
            }
            catch (Exception e)
            {
                _failure = e;
            }
            _scriptDone = true;
            _toGame.Release();
        }

        public override void Update(GameTime gameTime)
        {
            if (_scriptDone)
            {
                return;
            }
            if (_onGameThread != null)
            {
                Action action = _onGameThread;
                _onGameThread = null;
                action();
            }
            _toScript.Release();
            _toGame.Wait();
            VirtualPad.Update();
            if (_scriptDone)
            {
                Game.Exit();
            }
        }

        /// <summary>
        /// Runs the action on the game thread at the start of the next frame's driver update:
        /// what loads textures or touches the GPU must not run on the script's thread.
        /// </summary>
        public void OnGameThread(Action action)
        {
            _onGameThread = action;
            Frames(1);
        }

        /// <summary>Lets the game run n frames.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n && !_gameEnded; i++)
            {
                _toGame.Release();
                _toScript.Wait();
            }
        }

        /// <summary>Runs frames until the condition holds, failing after the given number.</summary>
        public void Until(Func<bool> condition, int frames = 1200)
        {
            for (int i = 0; !condition(); i++)
            {
                if (i == frames || _gameEnded)
                {
                    throw new TimeoutException("Condition not met in " + frames + " frames");
                }
                Frames(1);
            }
        }

        /// <summary>A press as a player makes it: down for a few frames, then up.</summary>
        public void Press(Buttons button)
        {
            VirtualPad.Button(button, true);
            Frames(4);
            VirtualPad.Button(button, false);
            Frames(4);
        }

        /// <summary>
        /// Holds a D-pad direction for one menu step: menus read the D-pad once every
        /// IntervalBetweenMenuDPad (0.15 s, so every 9 frames at 60 a second).
        /// </summary>
        public void Move(Buttons direction)
        {
            VirtualPad.Button(direction, true);
            Frames(9);
            VirtualPad.Button(direction, false);
            Frames(2);
        }

        /// <summary>Moves the current menu's selection down to the line, then presses A.</summary>
        public void Choose(int line)
        {
            object menu = CurrentMenu;
            for (int i = 0; (int)Field(menu, "_selectedLine") != line; i++)
            {
                if (i == 20)
                {
                    throw new TimeoutException("Line " + line + " not reached");
                }
                Move(Buttons.DPadDown);
            }
            Press(Buttons.A);
        }

        public object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>The menu the game shows now, by the settings file it was loaded from.</summary>
        public object CurrentMenu
        {
            get { return Field(Flap, "_currentMenu"); }
        }

        public object Menu(FlapGame.State state)
        {
            return ((System.Collections.IDictionary)Field(Flap, "_menu"))[state];
        }

        /// <summary>
        /// Every script begins here: a game that ended on the start screen was seen to crash the
        /// next game in the process.
        /// </summary>
        public void StartScreenToMainMenu()
        {
            Frames(5);
            Press(Buttons.A);
            Until(() => CurrentMenu == Menu(FlapGame.State.MAIN_MENU));
        }
    }

    /// <summary>
    /// An SDL virtual game controller, talked to through MonoGame's own copy of SDL.
    /// </summary>
    internal static unsafe class VirtualPad
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct VirtualJoystickDesc
        {
            public ushort Version, Type, Axes, Buttons, Hats, Vendor, Product, Padding;
            public uint ButtonMask, AxisMask;
            public IntPtr Name, UserData, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLed, SendEffect;
        }

        private static readonly IntPtr Library = (IntPtr)typeof(Game).Assembly.GetType("Sdl")
            .GetField("NativeLibrary", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        private static readonly delegate* unmanaged[Cdecl]<VirtualJoystickDesc*, int> AttachVirtualEx = (delegate* unmanaged[Cdecl]<VirtualJoystickDesc*, int>)Export("SDL_JoystickAttachVirtualEx");
        private static readonly delegate* unmanaged[Cdecl]<int, int> DetachVirtual = (delegate* unmanaged[Cdecl]<int, int>)Export("SDL_JoystickDetachVirtual");
        private static readonly delegate* unmanaged[Cdecl]<int, IntPtr> Open = (delegate* unmanaged[Cdecl]<int, IntPtr>)Export("SDL_JoystickOpen");
        private static readonly delegate* unmanaged[Cdecl]<IntPtr, int, byte, int> SetButton = (delegate* unmanaged[Cdecl]<IntPtr, int, byte, int>)Export("SDL_JoystickSetVirtualButton");
        private static readonly delegate* unmanaged[Cdecl]<IntPtr, int, short, int> SetAxis = (delegate* unmanaged[Cdecl]<IntPtr, int, short, int>)Export("SDL_JoystickSetVirtualAxis");
        private static readonly delegate* unmanaged[Cdecl]<void> JoystickUpdate = (delegate* unmanaged[Cdecl]<void>)Export("SDL_JoystickUpdate");

        private static int _device = -1;
        private static IntPtr _joystick;

        private static IntPtr Export(string name)
        {
            return NativeLibrary.GetExport(Library, name);
        }

        public static void Attach()
        {
            VirtualJoystickDesc desc = new VirtualJoystickDesc { Version = 1, Type = 1, Axes = 6, Buttons = 15 };
            _device = AttachVirtualEx(&desc);
            _joystick = Open(_device);
            SetAxis(_joystick, 4, short.MinValue);
            SetAxis(_joystick, 5, short.MinValue);
        }

        public static void Detach()
        {
            DetachVirtual(_device);
        }

        public static void Update()
        {
            JoystickUpdate();
        }

        public static void Button(Buttons button, bool down)
        {
            switch (button)
            {
                case Buttons.LeftTrigger: SetAxis(_joystick, 4, down ? short.MaxValue : short.MinValue); return;
                case Buttons.RightTrigger: SetAxis(_joystick, 5, down ? short.MaxValue : short.MinValue); return;
            }
            Buttons[] map = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton, Buttons.Start,
                Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
                Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
            SetButton(_joystick, Array.IndexOf(map, button), (byte)(down ? 1 : 0));
        }

        /// <summary>Left stick, -1..1 each way; y up is positive, as XNA reads it.</summary>
        public static void LeftStick(float x, float y)
        {
            SetAxis(_joystick, 0, (short)(x * short.MaxValue));
            SetAxis(_joystick, 1, (short)(-y * short.MaxValue));
        }
    }
}
