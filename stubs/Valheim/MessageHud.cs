// Stand-in for the game's message display: the messages shown to the player, newest last; the centre text, the queue
// of top-left messages and of new-item notes, and the message log. Its texts take no pointer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
        m_messageText = Text("TopLeftMessage");
        m_messageCenterText = Text("CenterMessage");
    }

    private TextMeshProUGUI Text(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.raycastTarget = false;
        return text;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    public class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public TextMeshProUGUI m_messageText;
    public TextMeshProUGUI m_messageCenterText;
    public Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    public Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    public int m_unlockMsgCount;
    public List<string> m_messageLog = new List<string>();
    public class CrossFadeText
    {
        public TMP_Text text;
        public float alpha;
        public float time;
    }

    public List<CrossFadeText> _crossFadeTextBuffer = new List<CrossFadeText>();
    public float m_msgTimer;

    // A centre message replaces the current one; a top-left one joins the queue, added to a queued one with the same
    // text. Either goes to the log unless asked not to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool log = true, bool replace = false)
    {
        string shown = Localization.instance.Localize(text);
        m_shown.Add(shown);
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = shown;
            m_messageCenterText.CrossFadeAlpha(1f, 0f, true);
            _crossFadeTextBuffer.Add(new CrossFadeText { text = m_messageCenterText, alpha = 0f, time = 4f });
        }
        else
        {
            MsgData same = null;
            foreach (MsgData queued in m_msgQeue) if (queued.m_text == text) same = queued;
            if (same != null && amount > 0) same.m_amount += amount;
            else m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
        }
        if (log) AddLog(shown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg { m_icon = icon, m_topic = topic, m_description = description });
        m_unlockMsgCount++;
        AddLog(Localization.instance.Localize(topic + ": " + description));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLog(string logText) => m_messageLog.Add(logText);

    // Queued fades of the centre text start when their time comes; queued top-left messages and new-item notes show
    // one at a time.
    public void Update()
    {
        for (int i = _crossFadeTextBuffer.Count - 1; i >= 0; i--)
        {
            CrossFadeText fade = _crossFadeTextBuffer[i];
            fade.time -= Time.deltaTime;
            if (fade.time > 0f) continue;
            fade.text.CrossFadeAlpha(fade.alpha, 1f, true);
            _crossFadeTextBuffer.RemoveAt(i);
        }
        m_msgTimer += Time.deltaTime;
        if (m_msgTimer < 2f) return;
        if (m_msgQeue.Count > 0)
        {
            MsgData msg = m_msgQeue.Dequeue();
            m_messageText.text = Localization.instance.Localize(msg.m_text) + (msg.m_amount > 1 ? " x" + msg.m_amount : "");
            m_msgTimer = 0f;
        }
        else if (m_unlockMsgQueue.Count > 0)
        {
            UnlockMsg msg = m_unlockMsgQueue.Dequeue();
            m_messageText.text = Localization.instance.Localize(msg.m_topic + ": " + msg.m_description);
            m_unlockMsgCount = System.Math.Max(0, m_unlockMsgCount - 1);
            m_msgTimer = 0f;
        }
    }
}
