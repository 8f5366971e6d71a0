namespace Mode
{
    /// <summary>
    /// The signed-in user's profile.
    /// </summary>
    public class BiliUserInfo
    {
        public long Mid;
        public string UName;
        public string Face;
        public string Sign;
        public int Scores;
        public int Coins;
        public int BCoins;
        public int Level_Info_Current_Level;
        public int Level_Info_Current_Min;
        public int Level_Info_Current_EXP;
        public int Level_Info_Next_EXP;
        public int VipType;
        public int VipStatus;
        public string UserStatus;
    }
}
