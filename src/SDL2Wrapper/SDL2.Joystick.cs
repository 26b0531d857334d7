using System;
using System.Runtime.InteropServices;

namespace SDL2Wrapper
    {
        /// <summary>
        /// P/Invoke bindings for the SDL2 native library. Every import uses Cdecl to match the
        /// library's C exports.
        /// </summary>
        public static class SDL
        {
            private const string nativeLibName = "SDL2";

            public const uint SDL_INIT_TIMER = 0x00000001;
            public const uint SDL_INIT_AUDIO = 0x00000010;
            public const uint SDL_INIT_VIDEO = 0x00000020;
            public const uint SDL_INIT_JOYSTICK = 0x00000200;
            public const uint SDL_INIT_HAPTIC = 0x00001000;
            public const uint SDL_INIT_GAMECONTROLLER = 0x00002000;
            public const uint SDL_INIT_NOPARACHUTE = 0x00100000;
            /// <summary>
            /// Excludes SDL_INIT_NOPARACHUTE, so that flag has to be added on its own if wanted.
            /// </summary>
            public const uint SDL_INIT_EVERYTHING = SDL_INIT_TIMER | SDL_INIT_AUDIO | SDL_INIT_VIDEO |
                                                    SDL_INIT_JOYSTICK | SDL_INIT_HAPTIC | SDL_INIT_GAMECONTROLLER;

            [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int SDL_Init(uint flags);

            [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void SDL_Quit();

            [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_WasInit(uint flags);

            /// <summary>
            /// Packs four bytes with A in the lowest byte. Bytes 1, 2, 3, 4 give 0x04030201.
            /// </summary>
            public static uint SDL_FOURCC(byte A, byte B, byte C, byte D)
            {
                return (uint)(A | (B << 8) | (C << 16) | (D << 24));
            }

            #region SDL_mouse.h

            /* flags for SDL_SystemCursor */
            public enum SDL_SystemCursor
            {
                /// <summary>
                /// Values follow declaration order from 0 and must stay in the native order.
                /// SDL_NUM_SYSTEM_CURSORS is the count, not a cursor.
                /// </summary>
                SDL_SYSTEM_CURSOR_ARROW,
                SDL_SYSTEM_CURSOR_IBEAM,
                SDL_SYSTEM_CURSOR_WAIT,
                SDL_SYSTEM_CURSOR_CROSSHAIR,
                SDL_SYSTEM_CURSOR_WAITARROW,
                SDL_SYSTEM_CURSOR_SIZENWSE,
                SDL_SYSTEM_CURSOR_SIZENESW,
                SDL_SYSTEM_CURSOR_SIZEWE,
                SDL_SYSTEM_CURSOR_SIZENS,
                SDL_SYSTEM_CURSOR_SIZEALL,
                SDL_SYSTEM_CURSOR_NO,
                SDL_SYSTEM_CURSOR_HAND,
                SDL_NUM_SYSTEM_CURSORS
            }

            /// <summary>
            /// Declared as an int-sized enum so it marshals as SDL's C int boolean.
            /// </summary>
            public enum SDL_bool
            {
                SDL_FALSE = 0,
                SDL_TRUE = 1
            }

            /// <summary>
            /// Turns a 1-based button number into its bit. Left 1 gives 1, middle 2 gives 2, right
            /// 3 gives 4, X1 gives 8 and X2 gives 16.
            /// </summary>
            public static uint SDL_BUTTON(uint X)
            {
                return (uint)1 << ((int)X - 1);
            }

            public const uint SDL_BUTTON_LEFT =1;
            public const uint SDL_BUTTON_MIDDLE =2;
            public const uint SDL_BUTTON_RIGHT =3;
            public const uint SDL_BUTTON_X1 =4;
            public const uint SDL_BUTTON_X2 =5;



            public static readonly uint SDL_BUTTON_LMASK = SDL_BUTTON(SDL_BUTTON_LEFT);
            public static readonly uint SDL_BUTTON_MMASK = SDL_BUTTON(SDL_BUTTON_MIDDLE);
            public static readonly uint SDL_BUTTON_RMASK = SDL_BUTTON(SDL_BUTTON_RIGHT);
            public static readonly uint SDL_BUTTON_X1MASK = SDL_BUTTON(SDL_BUTTON_X1);
            public static readonly uint SDL_BUTTON_X2MASK = SDL_BUTTON(SDL_BUTTON_X2);


            /* Function prototypes */

            /* Get the currently focused window */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr SDL_GetMouseFocus();

            /* Retrieve the current state of the mouse. 
               The current button state is returned as a button bitmask, 
               which can be tested using the SDL_BUTTON(X) macros, and x and y 
               are set to the current mouse cursor position. You can pass NULL 
               for either x or y.
            */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetMouseState(out int x, out int y);

            /// <summary>
            /// The IntPtr overloads let a caller pass IntPtr.Zero for a coordinate it does not
            /// need.
            /// </summary>
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetMouseState(IntPtr x, out int y );

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetMouseState(out int x, IntPtr y );

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetMouseState(IntPtr x, IntPtr y);

            /* Retrieve the current state of the mouse. 
               The current button state is returned as a button bitmask, 
               which can be tested using the SDL_BUTTON(X) macros, and x and y 
               are set to the current mouse cursor position. You can pass NULL 
               for either x or y.
            */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetGlobalMouseState(out int x, out int y);

            /* Retrieve the current state of the mouse. 
               The current button state is returned as a button bitmask, 
               which can be tested using the SDL_BUTTON(X) macros, and x and y 
               are set to the current mouse cursor position. You can pass NULL 
               for either x or y.
            */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetGlobalMouseState(IntPtr x, out int y );

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetGlobalMouseState(out int x, IntPtr y );

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetGlobalMouseState(IntPtr x, IntPtr y);


            /* Retrieve the relative state of the mouse.
               The current button state is returned as a button bitmask, 
               which can be tested using the SDL_BUTTON(X) macros, and x and y 
               are set to the mouse deltas since the last call to 
               SDL_GetRelativeMouseState().
             */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint SDL_GetRelativeMouseState(out int x, out int y);

            /* Moves the mouse to the given position within the window.
               window: The window to move the mouse into, or NULL for the current mouse focus
               x: The x coordinate within the window
               y: The y coordinate within the window
            */
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SDL_WarpMouseInWindow(IntPtr window, int x, int y);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SDL_WarpMouseGlobal(int x, int y);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SDL_SetRelativeMouseMode(SDL_bool enabled);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SDL_CaptureMouse(SDL_bool enabled);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern SDL_bool SDL_GetRelativeMouseMode();

            /// <summary>
            /// Created cursors are native handles owned by the caller and must be released with
            /// SDL_FreeCursor.
            /// </summary>
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr SDL_CreateCursor(IntPtr data, IntPtr mask, 
                                    int w, int h, int hot_x, int hot_y);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr SDL_CreateColorCursor(IntPtr surface,
                                          int hot_x, int hot_y);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr SDL_CreateSystemCursor(SDL_SystemCursor id);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SDL_SetCursor(IntPtr cursor);

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr SDL_GetCursor();

            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SDL_FreeCursor(IntPtr cursor);

            /// <summary>
            /// Pass 1 to show the cursor, 0 to hide it, or -1 to query without changing it.
            /// </summary>
            [DllImport("SDL2", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SDL_ShowCursor(int toggle);

            #endregion
        }
    }
