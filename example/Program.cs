// The start: does Unity's part for the game and no more. It builds in code the scenes the scripts expect,
// runs the frame loop of the engine stand-in (stubs/UnityEngine), and turns each typed line into what a
// player does on the screen. Run it with mono; a scene named on the command line opens instead of "Menu".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Everything starts in order: the scene, then the reader thread, then the frame loop. Each
    /// pass runs one frame, sleeps about 15 ms, then handles every line typed since, so a command
    /// takes effect from the next frame on.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "Menu");
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so lines are read on their own thread and passed over through
        // the concurrent queue. As a background thread, it does not keep the process alive.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Enqueue(line);
            lines.Enqueue(null); // The window is closed
        }) { IsBackground = true }.Start();

        while (Engine.Running)
        {
            Engine.Step();
            Thread.Sleep(15);
            while (lines.TryDequeue(out string line))
            {
                // The null from the reader asks the engine to quit: scripts get OnApplicationQuit
                // and Engine.Running turns false, which ends the loop after this batch.
                if (line == null)
                    Application.Quit();
                else
                    Console.Write(Do(line));
            }
        }
        Environment.Exit(0);
    }

    /// <summary>
    /// The three builders must be registered before Engine.Start, because it builds the named scene
    /// from that table at once. Any other name throws KeyNotFoundException there, before the loop
    /// begins.
    /// </summary>
    public static void Start(string scene)
    {
        Engine.AddScene("Menu", Menu);
        Engine.AddScene("Level 1", Level1);
        Engine.AddScene("NetworkTest", NetworkTestScene);
        Engine.Start(scene);
    }

    // One typed line: what a player does on the screen
    public static string Do(string line)
    {
        // The line is split on single spaces with no trimming, so an empty line gives one empty
        // word, matches no case and gets the usage text. Too few words, or a name with no active
        // match, throws, and the catch turns that into a one-line message.
        string[] words = line.Split(' ');
        try
        {
            switch (words[0])
            {
                case "type":
                    // This finds the first active object of exactly that name and sets its text to
                    // the rest of the line. For example, "type RoomName my room" sets "my room".
                    Engine.Objects.First(o => o.name == words[1]).GetComponent<InputField>().text = string.Join(" ", words.Skip(2));
                    return "";
                case "click":
                    // An object also matches through a text that a descendant shows, so the
                    // ancestors of a label match too. Across matching objects, in creation order,
                    // the first component with a public method of that name is used.
                    Component target = Engine.Objects.Where(o => Shows(o, words[1])).SelectMany(o => o.GetComponents<Component>())
                        .First(c => c.GetType().GetMethod(words[2]) != null);
                    MethodInfo method = target.GetType().GetMethod(words[2]);
                    // Arguments are taken from the fourth word on, one per parameter, through
                    // Convert.ChangeType, so "true" becomes a bool. Surplus words are ignored, and
                    // too few throw.
                    method.Invoke(target, method.GetParameters().Select((p, i) => Convert.ChangeType(words[3 + i], p.ParameterType)).ToArray());
                    return "";
                case "input":
                    foreach (Component c in Engine.Objects.SelectMany(o => o.GetComponents<Component>()))
                    {
                        // Every component of every active object that has a public method named On
                        // plus the action gets the call. A method with no parameters is called
                        // bare; any other gets an InputValue with a Vector2 built from the next
                        // two words, so "input Move 0 1" passes (0, 1).
                        MethodInfo message = c.GetType().GetMethod("On" + words[1]);
                        if (message != null)
                            message.Invoke(c, message.GetParameters().Length == 0 ? null : new object[] { new InputValue(new Vector2(float.Parse(words[2]), float.Parse(words[3]))) });
                    }
                    return "";
                case "pointer":
                    // One empty event object serves all handlers. Only the named object's own
                    // components are reached, not its children's, and any other action word does
                    // nothing.
                    PointerEventData data = new PointerEventData();
                    foreach (Component c in Engine.Objects.First(o => o.name == words[2]).GetComponents<Component>())
                    {
                        if (words[1] == "enter")
                            (c as IPointerEnterHandler)?.OnPointerEnter(data);
                        if (words[1] == "exit")
                            (c as IPointerExitHandler)?.OnPointerExit(data);
                        if (words[1] == "click")
                            (c as IPointerClickHandler)?.OnPointerClick(data);
                    }
                    return "";
                case "show":
                    return Engine.Render();
            }
        }
        catch (Exception e)
        {
            // Reflection wraps what the method threw in TargetInvocationException, so the inner
            // message is shown. The newline is needed because the caller uses Console.Write.
            return (e.InnerException ?? e).Message + "\n";
        }
        return "type FIELD TEXT | click OBJECT METHOD [true|false] | input Move|CameraMove X Y | input Interact | pointer enter|exit|click OBJECT | show\n";
    }

    // An object is named by its name or by a text it or its children show
    static bool Shows(GameObject go, string name)
    {
        // The search is depth-first over all descendants, including inactive ones, because the
        // transform enumerates every child.
        return go.name == name || go.GetComponents<TextMeshProUGUI>().Any(t => t.text == name)
            || go.transform.Cast<Transform>().Any(t => Shows(t.gameObject, name));
    }

    static GameObject Child(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent?.transform);
        return go;
    }

    static T Add<T>(string name, GameObject parent) where T : Component, new()
    {
        return Child(name, parent).AddComponent<T>();
    }

    // What the editor sets in a serialized private field
    static void Set(object target, string field, object value)
    {
        // Private fields declared on a base class are not found. A wrong name makes GetField
        // return null, and building the scene then fails with NullReferenceException.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    // Prefabs are kept under an object that is never active, so they never run
    static GameObject Prefabs()
    {
        // Being inactive, prefabs are also missing from Engine.Objects, so typed commands and show
        // never reach them. Each builder makes its own root.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        return prefabs;
    }

    static void Menu()
    {
        Add<NetworkManager>("NetworkManager", null);
        LoadingScreen loading = Add<LoadingScreen>("LoadingScreen", null);
        Add<TextMeshProUGUI>("LoadingPanel", loading.gameObject).text = "Loading...";
        GameObject prefabs = Prefabs();

        LobbyRoom room = Add<LobbyRoom>("LobbyRoom", null);
        room.lobbyPlayerPrefab = Add<LobbyPlayer>("LobbyPlayer", prefabs);
        // The prefab's field points at its own child. Instantiate repoints MonoBehaviour fields
        // that point inside the copied hierarchy, so each copy reaches its own Name label.
        room.lobbyPlayerPrefab.playerName = Add<TextMeshProUGUI>("Name", room.lobbyPlayerPrefab.gameObject);
        room.lobbyRoomName = Add<TextMeshProUGUI>("Title", room.gameObject);
        room.scrollContent = Child("Players", room.gameObject).transform;
        room.startButton = Add<Button>("Start", room.gameObject);
        // The room is inactive when the scene is activated, so it stays hidden and its scripts get
        // no Awake until something turns it on.
        room.gameObject.SetActive(false);

        Lobby lobby = Add<Lobby>("Lobby", null);
        lobby.input_roomName = Add<InputField>("RoomName", lobby.gameObject);
        lobby.input_playerName = Add<InputField>("PlayerName", lobby.gameObject);
        lobby.lobbyContent = Child("Rooms", lobby.gameObject).transform;
        lobby.lobbyEntryPrefab = Add<LobbyEntry>("LobbyEntry", prefabs);
        lobby.lobbyEntryPrefab.roomNameText = Add<TextMeshProUGUI>("Title", lobby.lobbyEntryPrefab.gameObject);
        lobby.lobbyRoom = room;
    }

    static void Level1()
    {
        GameManager manager = Add<GameManager>("GameManager", null);
        GameObject prefabs = Prefabs();

        GameObject player = Child("Player", prefabs);
        player.AddComponent<CharacterController>();
        PlayerController controller = player.AddComponent<PlayerController>();
        controller.cam = Add<Camera>("Camera", player);
        controller.cameraVerticalClamp = new Vector2(-80, 80);
        controller.walkSpeed = 2;
        controller.sensitivity = 90;
        Set(manager, "playerControllerPrefab", controller);
        // Range(100, 4) gives ids 100 to 103, which yields four prefabs named Player 100 to Player
        // 103.
        Set(manager, "networkPlayerPrefabs", Enumerable.Range(100, 4).Select(id => Add<NetworkPlayerController>("Player " + id, prefabs)).ToArray());
        // Point i is named Spawn (100 + i) and placed at x = 2i - 3, giving x values of -3, -1, 1
        // and 3. None sits at the origin, so show prints each with its position.
        Set(manager, "spawnPoints", Enumerable.Range(0, 4).Select(i =>
        {
            Transform point = Child("Spawn " + (100 + i), null).transform;
            point.position = new Vector3(i * 2 - 3, 0, 0);
            return point;
        }).ToArray());

        manager.pauseMenu = Add<PauseMenu>("PauseMenu", null);
        GameObject panel = Child("PausePanel", manager.pauseMenu.gameObject);
        // The panel starts hidden, and being inactive it is skipped when the scene is activated.
        panel.SetActive(false);
        Set(manager.pauseMenu, "pauseMenu", panel);

        CustomToggle toggle = Add<CustomToggle>("CustomToggle", null);
        toggle.targetText = Add<TextMeshProUGUI>("Label", toggle.gameObject);
        toggle.targetGraphic = Add<Image>("Graphic", toggle.gameObject);
        toggle.onText = "On";
        toggle.offText = "Off";
        toggle.onColor = new Color(0, 1, 0);
        toggle.hoverOnColor = new Color(0, 0.5f, 0);
        toggle.offColor = new Color(1, 0, 0);
        toggle.hoverOffColor = new Color(0.5f, 0, 0);
    }

    static void NetworkTestScene()
    {
        NetworkTest test = Add<NetworkTest>("NetworkTest", null);
        test.ipInput = Add<InputField>("Address", test.gameObject);
        test.portInput = Add<InputField>("Port", test.gameObject);
        test.messageInput = Add<InputField>("Message", test.gameObject);
        test.myIpInput = Add<InputField>("MyAddress", test.gameObject);
        test.myPortInput = Add<InputField>("MyPort", test.gameObject);
        test.messageBoard = Add<TextMeshProUGUI>("MessageBoard", test.gameObject);
    }
}
