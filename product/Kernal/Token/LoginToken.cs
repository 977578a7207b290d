namespace Zennenex.Kernal.Token
{
    /// <summary>The signed-in operator; until someone signs in, a default operator with no memo.</summary>
    public class LoginToken
    {
        public LoginToken(LoginUser user)
        {
            User = user;
        }

        public static LoginToken CurrentToken { get; set; } = new LoginToken(new LoginUser("Operator", string.Empty));

        public LoginUser User { get; }
    }

    public class LoginUser
    {
        public LoginUser(string name, string memo)
        {
            Name = name;
            Memo = memo;
        }

        public string Name { get; }

        /// <summary>Free text (the operator's work number), printed into auxiliary text and records.</summary>
        public string Memo { get; }
    }
}
