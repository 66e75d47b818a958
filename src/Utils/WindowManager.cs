/*
 * Keeps a static list of windows so they can all be closed together. Callers register windows with
 * Add and unregister them with Remove, and DestoryAll closes each visible window and then empties
 * the list.
 */
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Utils
{
    public class WindowManager
    {
        private static List<System.Windows.Window> windows = new List<System.Windows.Window>();
        /// <summary>
        /// 新增窗口
        /// </summary>
        /// <param name="window"></param>
        public static void Add(System.Windows.Window window)
        {
            // Duplicates are allowed, and Remove takes out only the first matching entry.
            windows.Add(window);
        }

        /// <summary>
        /// 删除窗口
        /// </summary>
        /// <param name="window"></param>
        public static void Remove(System.Windows.Window window)
        {
            windows.Remove(window);
        }

        /// <summary>
        /// 销毁所有窗口
        /// </summary>
        public static void DestoryAll()
        {
            // Hidden windows are not closed but are still dropped by Clear. An exception from one
            // window is swallowed so the remaining windows still get closed.
            for(int i = 0; i < windows.Count; ++i)
            {
                try
                {
                    if (windows[i] != null && windows[i].IsVisible)
                    {
                        windows[i].Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            windows.Clear();
        }

    }
}
