namespace Assets.Scripts
{
    // Импортируется ServerStageManager (using static); членов пока нет.
    public static class MessageData
    {
    }
}
