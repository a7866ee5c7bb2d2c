/*
 * Runs a dating-chat app on a PC terminal's desktop. It is bought once with terminal credits and
 * then drawn as a UI Toolkit icon and window inside the terminal's "desktop" element. Each profile
 * keeps its own lazily created Chat, which holds the current dialogue node and a history of lines.
 * Choosing an option or clicking the apple adds a player line and a delayed reply. UpdateTyping
 * reveals each reply character by character over unscaled time, grants rewards and throttles
 * Refresh. Refresh rebuilds the list that Update hit-tests against the terminal pointer for hover
 * and clicks.
 */
using System;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
namespace MoonThemedGame.Computer
{
    [DisallowMultipleComponent]
    public sealed class MoonFinderApp : MonoBehaviour
    {
        /// <summary>
        /// Keyed by profile id and filled by ChatFor, so a conversation survives switching between
        /// profiles.
        /// </summary>
        private readonly Dictionary<string, Chat> chats=new Dictionary<string, Chat>();
        /// <summary>
        /// Rebuilt on every Refresh, with close always at index 0. Update scans it from the end and
        /// fires only the first hit, so later-added choices win any overlap.
        /// </summary>
        private readonly List<(VisualElement element,Action action)> buttons=new List<(VisualElement,Action)>();
        /// <summary>
        /// Portraits whose texture UpdatePortrait swaps every frame while the window is open; apple
        /// profiles are never added.
        /// </summary>
        private readonly List<(Image image,MoonFinderProfile profile)> portraits=new List<(Image,MoonFinderProfile)>();
        private PcMonitorTerminal terminal;
        private VisualElement icon,window,people,conversation,choices,appleButton,boundRoot;
        private Label profileName,description,state,heading,subtitle,close;
        private Image avatar;
        private ScrollView transcript;
        private string selected;
        private bool scrollToLatest,typingRefreshPending;
        /// <summary>
        /// UpdateTyping and ClickApple also clamp this speed to at least 5 characters per second.
        /// </summary>
        [Min(5)]public float charactersPerSecond=60;
        /// <summary>
        /// Random reply delay in seconds, picked between x and y.
        /// </summary>
        public Vector2 replyDelay=new Vector2(0.6f,1.1f);
        private float typingRefreshAt;
        /// <summary>
        /// Frame number before which LateUpdate does no auto-scrolling, giving layout time to
        /// settle after a Refresh.
        /// </summary>
        private int scrollAfterFrame;
        private MoonFinderWorldRewards rewards;
        public MoonFinderContent content;
        /// <summary>
        /// Only the selected chat counts, so a reply typing in another chat does not block input
        /// here.
        /// </summary>
        public bool IsTyping{get{return selected!=null&&chats.TryGetValue(selected,out Chat chat)&&chat.history.Exists(l=>l.pending);}}
        public bool Purchased{get;private set;}
        public bool IsOpen=>window!=null&&window.style.display==DisplayStyle.Flex;
        public VisualElement Window=>window;public string Selected=>selected;
        /// <summary>
        /// Null when content is missing, nothing is selected, or the profile or node id cannot be
        /// found. Reading it can create the selected chat through ChatFor.
        /// </summary>
        public MoonFinderNode CurrentNode{get{return content&&selected!=null?content.Find(selected)?.Find(ChatFor(selected).node):null;}}
        public bool IsRomanced(string id)=>chats.TryGetValue(id,out Chat chat)&&chat.romanced;
        /// <summary>
        /// Reads the chat whose id is the literal "apple"; before that chat exists the count is 0.
        /// </summary>
        public int AppleClicks=>chats.TryGetValue("apple",out Chat chat)?chat.appleClicks:0;
        public int MessageCount(string id)=>chats.TryGetValue(id,out Chat chat)?chat.history.Count:0;
        /// <summary>
        /// shown is the number of characters revealed so far. begins is the unscaled time when
        /// typing starts, and positive infinity means it has not been scheduled yet.
        /// </summary>
        private sealed class Line{public MoonFinderText text;public bool player,pending,romance;public int shown;public float begins;}
        /// <summary>
        /// choiceNode and choiceOrder cache the display order of the choices for the node they were
        /// built for.
        /// </summary>
        private sealed class Chat{public string node;public bool romanced;public int appleClicks;public string choiceNode; public int[] choiceOrder;public readonly List<Line> history=new List<Line>();}
        void Awake(){terminal=GetComponent<PcMonitorTerminal>();if(!content)content=Resources.Load<MoonFinderContent>("MoonFinderContent");rewards=MoonFinderWorldRewards.Ensure(gameObject.scene);}
        void OnEnable(){Loc.Changed+=Refresh;}void OnDisable(){Loc.Changed-=Refresh;Close();}
        void OnDestroy(){icon?.RemoveFromHierarchy();window?.RemoveFromHierarchy();}
        /// <summary>
        /// Fails on a repeat purchase, an empty profile list or too few credits. Otherwise it
        /// deducts the price (100 credits at a price of 40 leaves 60), builds the UI if the
        /// terminal root exists and shows the icon.
        /// </summary>
        public bool Purchase(){if(Purchased||!terminal||!content||content.profiles.Length==0||terminal.Credits<content.price)return false;terminal.SetCredits(terminal.Credits-content.price);Purchased=true;if(window==null&&terminal.Root!=null)Build();if(icon!=null)icon.style.display=DisplayStyle.Flex;return true;}
        /// <summary>
        /// Precondition: id must name a profile in content. The opening reply is queued with an
        /// infinite start time, so it only begins typing once SelectProfile schedules it.
        /// </summary>
        Chat ChatFor(string id){if(chats.TryGetValue(id,out Chat chat))return chat;var p=content.Find(id);chat=new Chat{node=p.firstNode};var n=p.Find(chat.node);if(n!=null)chat.history.Add(new Line{text=n.reply,pending=true,begins=float.PositiveInfinity});chats.Add(id,chat);return chat;}
        /// <summary>
        /// Only lines still at infinity get a start time, so reselecting a profile does not restart
        /// its greeting.
        /// </summary>
        public bool SelectProfile(string id){if(!Purchased||!content||content.Find(id)==null)return false;selected=id;foreach(var line in ChatFor(id).history)if(line.pending&&float.IsPositiveInfinity(line.begins))line.begins=Time.unscaledTime+UnityEngine.Random.Range(replyDelay.x,replyDelay.y);Refresh();return true;}
        /// <summary>
        /// index refers to the node's own choice array, not the shuffled display slot. Apple
        /// profiles and typing chats are refused. History is trimmed to the newest 200 lines, and
        /// an angry reply plays a different sound.
        /// </summary>
        public bool Choose(int index){if(!Purchased||IsTyping||CurrentNode==null||index<0||index>=CurrentNode.choices.Length)return false;var p=content.Find(selected);if(p.apple)return false;var choice=CurrentNode.choices[index];var next=p.Find(choice.next);if(next==null)return false;var c=ChatFor(selected);c.history.Add(new Line{text=choice.text,player=true});c.node=next.id;c.history.Add(Reply(next.reply,next.romance));while(c.history.Count>200)c.history.RemoveAt(0);GameAudio.Ui(next.emotion==MoonFinderEmotion.Angry?Sound.Interact:Sound.Confirm);Refresh();return true;}
        /// <summary>
        /// On the click that reaches appleClicksRequired, the chat is marked romanced and the
        /// reward is granted at once. The ending is also pushed back by the reply's typing time
        /// plus 0.7 s. For example, a 30-character reply at 60 cps adds 1.2 s, so the ending
        /// normally starts after the reply finishes.
        /// </summary>
        public bool ClickApple(){if(!Purchased||IsTyping||selected==null||!content.Find(selected).apple)return false;var c=ChatFor(selected);if(c.romanced)return false;c.appleClicks++;c.history.Add(new Line{text=content.appleMessage,player=true});c.history.Add(Reply(content.appleReply));GameAudio.Ui(Sound.Confirm);if(c.appleClicks>=content.appleClicksRequired){c.romanced=true;var ending=Reply(content.appleEnding);ending.begins+=content.appleReply.Value.Length/Mathf.Max(5,charactersPerSecond)+0.7f;c.history.Add(ending);rewards.Grant(content.Find(selected).reward);}Refresh();return true;}
        /// <summary>
        /// Opening hides the other terminal apps so only this window is shown. It keeps the
        /// "screen-cursor" element on top and selects the first profile on the first open.
        /// </summary>
        public void SetOpen(bool open){if(!Purchased)return;if(window==null&&terminal.Root!=null)Build();if(window==null)return;window.style.display=open?DisplayStyle.Flex:DisplayStyle.None;if(!open)return;GetComponent<MoonThemedGame.Scavenger.ShopApp>()?.Close();GetComponent<MoonThemedGame.Scavenger.SatelliteConsoleApp>()?.Close();GetComponent<MoonThemedGame.Scavenger.RepairMessagesApp>()?.Close();GetComponent<MoneyGetApp>()?.Close();GetComponent<RoutePlannerApp>()?.Close();GetComponent<LanriRaApp>()?.Close();window.BringToFront();terminal.Root.Q("screen-cursor")?.BringToFront();if(selected==null&&content.profiles.Length>0)SelectProfile(content.profiles[0].id);else Refresh();
        }
        public void Close(){if(window!=null)window.style.display=DisplayStyle.None;}
        /// <summary>
        /// Typing advances before any input checks. If the terminal's root element changed, the old
        /// icon and window are dropped and rebuilt on the new root. Pointer handling stops while
        /// the settings menu, route map or LanriRa app is open.
        /// </summary>
        void Update(){if(!content||!terminal||terminal.Root==null)return;UpdateTyping();if(boundRoot!=terminal.Root){icon?.RemoveFromHierarchy();window?.RemoveFromHierarchy();icon=null;window=null;buttons.Clear();portraits.Clear();Build();}if(MoonThemedGame.Interactions.GameSettingsMenu.BlockGameplayInput||terminal.RouteMapOpen||(GetComponent<LanriRaApp>()?.IsOpen??false))return;
// The icon counts as hovered only when the app is bought and closed, no other listed app is open,
// and the pointer is active on an unlocked terminal.
bool active=terminal.IsFocused&&terminal.PointerActive&&PcLogin.IsUnlocked(terminal),interactionIdle=!(GetComponent<MoonThemedGame.Scavenger.ShopApp>()?.IsOpen??false)&&!(GetComponent<MoonThemedGame.Scavenger.SatelliteConsoleApp>()?.IsOpen??false)&&!(GetComponent<MoonThemedGame.Scavenger.RepairMessagesApp>()?.IsOpen??false)&&!(GetComponent<MoneyGetApp>()?.IsOpen??false);Vector2 cursor=terminal.PointerPosition;bool hoverIcon=Purchased&&!IsOpen&&interactionIdle&&active&&icon.worldBound.Contains(cursor);icon.EnableInClassList("pointer-over",hoverIcon);
if(IsOpen)foreach(var button in buttons)button.element.EnableInClassList("mf-hover",active&&button.element.worldBound.Contains(cursor));
if(IsOpen)foreach(var entry in portraits)UpdatePortrait(entry.image,entry.profile);
// With the wheel, scrolling up (positive y) lowers the offset at 0.35 per unit, and manual
// scrolling cancels auto-scroll to the latest line.
if(IsOpen&&active&&window.worldBound.Contains(cursor)&&Mouse.current!=null){var scroll=Mouse.current.scroll.ReadValue();if(Mathf.Abs(scroll.y)>0.01f){scrollToLatest=false;transcript.scrollOffset+=Vector2.up*(-scroll.y*0.35f);}}
// The hover key passed to GameAudio.Hover prefers the element name, which stays the same even
// though Refresh recreates the elements.
object hover=hoverIcon?icon:null;if(IsOpen&&active)foreach(var button in buttons)if(button.element.worldBound.Contains(cursor))hover=string.IsNullOrEmpty(button.element.name)?button.element:button.element.name;GameAudio.Hover(this,hover,Sound.Icon);if(hover!=null&&active&&Mouse.current!=null&&Mouse.current.leftButton.wasPressedThisFrame)GameAudio.Ui(Sound.Icon);
// A click on the icon only opens the window. Inside the window, only the topmost hit button's
// action runs.
if(!active||Mouse.current==null||!Mouse.current.leftButton.wasPressedThisFrame)return;if(hoverIcon){SetOpen(true);return;}if(!IsOpen)return;for(int i=buttons.Count-1;i>=0;i--)if(buttons[i].element.worldBound.Contains(cursor)){buttons[i].action();return;}}
        private Line Reply(MoonFinderText text,bool romance=false)=>new Line{text=text,pending=true,begins=Time.unscaledTime+UnityEngine.Random.Range(replyDelay.x,replyDelay.y),romance=romance};
        /// <summary>
        /// Walks every chat, not just the selected one, so hidden chats keep typing and still grant
        /// romance rewards. The revealed count is floor((now - begins) * cps), clamped to the text
        /// length; 0.5 s at 60 cps shows 30 characters. The keyboard sound plays only for the
        /// visible, focused chat. Refresh is limited to once per 0.07 s unless a line has just
        /// finished. Since unscaled time keeps running while input is blocked, lines jump ahead
        /// when it resumes.
        /// </summary>
        private void UpdateTyping(){if(MoonThemedGame.Interactions.GameSettingsMenu.BlockGameplayInput)return;bool visual=false,done=false;foreach(var kvp in chats){var chat=kvp.Value;foreach(var line in chat.history){if(!line.pending||Time.unscaledTime<line.begins)continue;int next=Mathf.Clamp(Mathf.FloorToInt((Time.unscaledTime-line.begins)*Mathf.Max(5,charactersPerSecond)),0,line.text.Value.Length);if(line.shown!=next){if(IsOpen&&selected==kvp.Key&&terminal.IsFocused){GameAudio.Ui(Sound.Keyboard);visual=true;}line.shown=next;}if(next>=line.text.Value.Length){line.pending=false;done=true;if(selected==kvp.Key)visual=true;if(line.romance&&!chat.romanced){chat.romanced=true;rewards.Grant(content.Find(kvp.Key).reward);}}}}if(visual)typingRefreshPending=true;if(typingRefreshPending&&(done||Time.unscaledTime>=typingRefreshAt)){typingRefreshPending=false;typingRefreshAt=Time.unscaledTime+0.07f;Refresh();}}
        /// <summary>
        /// Keeps forcing the view to the bottom until the last label's lower edge is within 1 px of
        /// the viewport's. It waits for the set frame and for a laid-out label with a height above
        /// 0.
        /// </summary>
        void LateUpdate(){if(!scrollToLatest||!IsOpen||Time.frameCount<scrollAfterFrame||transcript.contentContainer.childCount==0)return;var latest=transcript.contentContainer[transcript.contentContainer.childCount-1];if(latest.layout.height<=0)return;transcript.scrollOffset=new Vector2(0,Mathf.Max(0,transcript.verticalScroller.highValue));if(latest.worldBound.yMax<=transcript.contentViewport.worldBound.yMax+1)scrollToLatest=false;}
        /// <summary>
        /// Does nothing until the root has a "desktop" element. boundRoot records which root the UI
        /// was built on, for the check in Update.
        /// </summary>
        private void Build(){if(window!=null)return;var desk=terminal.Root.Q("desktop");if(desk==null)return;boundRoot=terminal.Root;terminal.Root.styleSheets.Add(Resources.Load<StyleSheet>("MoonFinder"));
            // The icon is centred by subtracting 164×128 from the resolution and halving. At
            // 1920×1080 it sits at left 878, top 476.
            icon=Box("desktop-icon");icon.name="moonfinder";icon.style.position=Position.Absolute;icon.style.left=(terminal.assets.resolution.x-164)*0.5f;icon.style.top=(terminal.assets.resolution.y-128)*0.5f;icon.Add(new Image{vectorImage=content.moonIcon,scaleMode=ScaleMode.ScaleToFit,pickingMode=PickingMode.Ignore});icon[0].AddToClassList("icon-image");icon.Add(Text("MoonFinder","icon-label"));icon.style.display=Purchased?DisplayStyle.Flex:DisplayStyle.None;desk.Add(icon);
            // Every element ignores picking, so clicks are found only by Update's own bounds test;
            // the close label becomes clickable through the buttons list.
            window=Box("mf-window");window.name="moonfinder-window";window.style.display=DisplayStyle.None;desk.Add(window);var header=Box("mf-header");window.Add(header);heading=Text("MoonFinder","mf-heading");header.Add(heading);subtitle=Text("","mf-muted");subtitle.style.flexGrow=1;header.Add(subtitle);close=Text("[X]","mf-close");header.Add(close);
            // The transcript ignores picking and hides its scroller, so it scrolls only through
            // Update's wheel code and LateUpdate.
            var body=Box("mf-body");window.Add(body);people=Box("mf-people");body.Add(people);conversation=Box("mf-chat");body.Add(conversation);var identity=Box("mf-identity");conversation.Add(identity);avatar=new Image{scaleMode=ScaleMode.ScaleToFit,pickingMode=PickingMode.Ignore};avatar.AddToClassList("mf-avatar");identity.Add(avatar);var about=Box("mf-about");identity.Add(about);profileName=Text("","mf-name");description=Text("","mf-description");about.Add(profileName);about.Add(description);transcript=new ScrollView(ScrollViewMode.Vertical){name="moonfinder-transcript",pickingMode=PickingMode.Ignore,verticalScrollerVisibility=ScrollerVisibility.Hidden};transcript.AddToClassList("mf-transcript");conversation.Add(transcript);choices=Box("mf-choices");conversation.Add(choices);state=Text("","mf-state");conversation.Add(state);terminal.Root.Q("screen-cursor")?.BringToFront();Refresh();
        }
        /// <summary>
        /// Rebuilds the whole view and the hit-test lists from the current state each time it runs.
        /// </summary>
        private void Refresh(){if(window==null||!content)return;subtitle.text=L("  [PRIVATE LUNAR CONNECTIONS]","  [ЛИЧНЫЕ ЛУННЫЕ СВЯЗИ]");buttons.Clear();portraits.Clear();buttons.Add((close,new Action(Close)));
            // The id is copied into a local so each button's closure selects its own profile.
            people.Clear();foreach(var p in content.profiles){var button=Box("mf-person");button.name="moonfinder-profile-"+p.id;button.EnableInClassList("mf-selected",selected==p.id);var pic=new Image{scaleMode=ScaleMode.ScaleToFit,pickingMode=PickingMode.Ignore};pic.AddToClassList("mf-small-avatar");SetPortrait(pic,p);button.Add(pic);button.Add(Text(p.name.Value,"mf-person-name"));button.Add(Text(IsRomanced(p.id)?"<3":L("OPEN CHAT","ОТКРЫТЬ ЧАТ"),"mf-muted"));people.Add(button);string id=p.id;buttons.Add((button,()=>SelectProfile(id)));}
            if(selected==null){conversation.style.visibility=Visibility.Hidden;return;}conversation.style.visibility=Visibility.Visible;var profile=content.Find(selected);var chat=ChatFor(selected);profileName.text=profile.name.Value;description.text=profile.description.Value;SetPortrait(avatar,profile);
            // A pending line shows the typing placeholder until its first character, then the
            // revealed prefix.
            transcript.Clear();foreach(var line in chat.history){var label=Text((line.player?L("YOU","ВЫ"):profile.name.Value)+": "+line.text.Value,line.player?"mf-message mf-outgoing":"mf-message");if(line.pending)label.text=(line.player?L("YOU","ВЫ"):profile.name.Value)+": "+(line.shown<=0?L("Typing...","Печатает..."):line.text.Value.Substring(0,Mathf.Min(line.shown,line.text.Value.Length)));transcript.Add(label);}choices.Clear();
            // Apple profiles get a single apple button instead of dialogue choices, and it is
            // hidden while a reply is typing.
            appleButton=null;if(profile.apple&&!IsTyping){appleButton=Box("mf-apple");appleButton.name="moonfinder-apple";appleButton.Add(new Image{vectorImage=content.appleIcon,scaleMode=ScaleMode.ScaleToFit,pickingMode=PickingMode.Ignore});if(chat.romanced)appleButton.Add(Text("<3","mf-muted"));choices.Add(appleButton);buttons.Add((appleButton,()=>ClickApple()));}
            else if(CurrentNode!=null&&!IsTyping){if(chat.choiceNode!=chat.node||chat.choiceOrder==null||chat.choiceOrder.Length!=CurrentNode.choices.Length){chat.choiceNode=chat.node;chat.choiceOrder=new int[CurrentNode.choices.Length];for(int k=0;k<chat.choiceOrder.Length;k++)chat.choiceOrder[k]=k;if(profile.shuffleChoices)for(int k=chat.choiceOrder.Length-1;k>0;k--){int j=UnityEngine.Random.Range(0,k+1),value=chat.choiceOrder[k];chat.choiceOrder[k]=chat.choiceOrder[j];chat.choiceOrder[j]=value;}}for(int i=0;i<CurrentNode.choices.Length;i++){int option=chat.choiceOrder[i];var choice=Text("> "+CurrentNode.choices[option].text.Value,"mf-option");choice.name="moonfinder-choice-"+i;choices.Add(choice);buttons.Add((choice,()=>Choose(option)));}}
            // Typing status takes priority over the romanced status, which takes priority over the
            // default line.
            state.text=IsTyping?L("INCOMING MESSAGE [TYPING]","ВХОДЯЩЕЕ СООБЩЕНИЕ [ПЕЧАТАЕТ]"):chat.romanced?L("<3 CONNECTION ESTABLISHED","<3 СВЯЗЬ УСТАНОВЛЕНА"):L("ENCRYPTED [NO READ RECEIPTS]","ЗАШИФРОВАНО [БЕЗ ОТМЕТОК О ПРОЧТЕНИИ]");
            // Auto-scroll is armed for two frames later, when the new labels have a layout.
            scrollToLatest=true;scrollAfterFrame=Time.frameCount+2;}
        /// <summary>
        /// Clears both image kinds first, so a reused image never shows a texture and a vector at
        /// once.
        /// </summary>
        private void SetPortrait(Image image,MoonFinderProfile profile){image.image=null;image.vectorImage=null;if(profile.apple)image.vectorImage=content.appleIcon;else{portraits.Add((image,profile));UpdatePortrait(image,profile);}}
        /// <summary>
        /// Romance overrides the node emotion, and a missing node counts as neutral. A neutral face
        /// blinks for 0.13 s in each 3.7 s cycle, offset 1.27 s per profile index so profiles blink
        /// at different times. A missing emotion texture falls back to the base portrait.
        /// </summary>
        private void UpdatePortrait(Image image,MoonFinderProfile profile){var chat=ChatFor(profile.id);var node=profile.Find(chat.node);var emotion=chat.romanced?MoonFinderEmotion.Love:node!=null?node.emotion:MoonFinderEmotion.Neutral;var texture=emotion==MoonFinderEmotion.Love?profile.love:emotion==MoonFinderEmotion.Angry?profile.angry:profile.portrait;if(emotion==MoonFinderEmotion.Neutral&&Mathf.Repeat(Time.time+Array.IndexOf(content.profiles,profile)*1.27f,3.7f)<0.13f&&profile.blink)texture=profile.blink;image.image=texture!=null?texture:profile.portrait;}
        /// <summary>
        /// All built elements ignore picking. Text takes a space-separated list of CSS classes.
        /// </summary>
        private static string L(string en,string ru)=>Loc.Russian?ru:en;private static VisualElement Box(string css){var element=new VisualElement{pickingMode=PickingMode.Ignore};element.AddToClassList(css);return element;}private static Label Text(string text,string css){var label=new Label(text){pickingMode=PickingMode.Ignore};foreach(string part in css.Split(' '))label.AddToClassList(part);return label;}
    }
    /// <summary>
    /// Falls back to English when Russian is selected but its text is empty.
    /// </summary>
    [Serializable] public sealed class MoonFinderText{[TextArea(1,5)]public string english;[TextArea(1,5)]public string russian;public MoonFinderText(string en,string ru){english=en;russian=ru;}public string Value=>Loc.Russian&&!string.IsNullOrEmpty(russian)?russian:english;}
    /// <summary>
    /// next is resolved with the same profile's Find, so a missing id makes Choose refuse the
    /// option.
    /// </summary>
    [Serializable] public sealed class MoonFinderChoice{public MoonFinderText text;[Tooltip("ID of the reply node, in this profile.")]public string next;}
    [Serializable] public sealed class MoonFinderNode{
        public string id;public MoonFinderText reply;public MoonFinderEmotion emotion;
        /// <summary>
        /// UpdateTyping grants the reward when this reply finishes typing, and only if the chat is
        /// not already romanced.
        /// </summary>
        [Tooltip("Awards this profile's reward once.")] public bool romance;
        public MoonFinderChoice[] choices=Array.Empty<MoonFinderChoice>();
    }
    [Serializable] public sealed class MoonFinderProfile{
        /// <summary>
        /// Conversations start at the node whose id matches firstNode, "hello" unless set
        /// otherwise.
        /// </summary>
        public string id,firstNode="hello";public MoonFinderText name,description;public Texture2D portrait,blink,angry,love;public bool apple;
        [Tooltip("Shuffle displayed choices on entering a node; translations keep the same order.")] public bool shuffleChoices;
        public MoonFinderReward reward;public MoonFinderNode[] nodes=Array.Empty<MoonFinderNode>();
        /// <summary>
        /// Skips null entries. If ids repeat, the first matching node wins; an unknown id gives
        /// null.
        /// </summary>
        public MoonFinderNode Find(string nodeId)=>Array.Find(nodes,n=>n!=null&&n.id==nodeId);
    }
}
