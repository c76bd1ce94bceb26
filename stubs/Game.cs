// Stand-in for the game's menu (Il2CppGame.Menu): Escape opens and closes the pause menu through
// TogglePauseMenu, or hands cancel to the menu state that shows.
using System;
using System.Runtime.CompilerServices;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppGame.Menu
{
    public class NetworkMenuState : MonoBehaviour
    {
        public NetworkMenuState(IntPtr ptr) : base(ptr) { }
        public virtual void ShowElements(bool show) { }
        public virtual void OnCancelButton() { }
    }

    // The pause menu: a canvas with its title.
    public class PauseMenuState : NetworkMenuState
    {
        internal GameObject elements;
        public PauseMenuState(IntPtr ptr) : base(ptr) { }
        public override void ShowElements(bool show) => elements.SetActive(show);
    }

    public class NetworkMenu : MonoBehaviour
    {
        public NetworkMenuState pauseMenu;
        public NetworkMenuState currentState { get; private set; }

        public NetworkMenu(IntPtr ptr) : base(ptr) { }

        public void ChangeState(NetworkMenuState state)
        {
            var old = currentState;
            currentState = state;
            old?.ShowElements(false);
            state?.ShowElements(true);
        }

        // Kept out of line so a Harmony patch on it takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TogglePauseMenu() => ChangeState(currentState == null ? pauseMenu : null);

        void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            if (currentState == null || currentState == pauseMenu) TogglePauseMenu();
            else currentState.OnCancelButton();
        }

        internal static void Create()
        {
            var go = new GameObject("NetworkMenu");
            var menu = go.AddComponent<NetworkMenu>();
            var canvas = new GameObject("PauseCanvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            var title = new GameObject("Title");
            title.AddComponent<RectTransform>().sizeDelta = new Vector2(400, 80);
            title.transform.SetParent(canvas.transform, false);
            title.AddComponent<TextMeshProUGUI>().text = "PAUSED";
            canvas.SetActive(false);
            var pause = go.AddComponent<PauseMenuState>();
            pause.elements = canvas;
            menu.pauseMenu = pause;
        }
    }
}
