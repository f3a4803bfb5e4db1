using System.IO;

namespace renvevio.MsnLib
{
    public delegate void ChatRoomMessageReceivedHandler(Session sess, ChatRoom chatroom, User user, string htmlmessage);
    public delegate void ChatRoomTypingNotificationReceivedHandler(Session sess, ChatRoom chatroom, User user);
    public delegate void ChatRoomUserJoinedHandler(Session sess, ChatRoom chatroom, User user);
    public delegate void ChatRoomUserLeftHandler(Session sess, ChatRoom chatroom, User user);

    public delegate void FileTransferCancelledHandler(Session sess, string cookie, string reason);
    public delegate void FileTransferInvitationReceivedHandler(Session sess, User inviter, string filename, int filesize, string cookie, MemoryStream preview);

    public delegate void InitialEmailNotificationReceivedHandler(Session sess, int unreadInInbox, int unreadFolders);
    public delegate void EmailNotificationReceivedHandler(Session sess, string from, string subject);

    public delegate void LoginFailedHandler(Session sess, LoginFailure reason);
    public enum LoginFailure { UnknownUsername, BadPassword, CouldntConnectToService, CouldntConnectToNexus }

    public delegate void LoginCompleteHandler(Session sess);


    public delegate void GroupItemReceivedHandler(Session sess, Group group);

    public enum ClientCapabilities { WinMobile = 1,
        Unknown1 = 2,
        InkGif = 4,
        InkIsf = 8,
        VideoChat = 16,
        Basic = 32,
        MsnMobile = 64,
        MsnDirectConnect = 128,
        WebMessenger = 256,
        DirectIM = 16384,
        Winks = 32768,
        Search = 65536 }

    public enum CurrentMedia { Music, Games, Office }
}
