using RoR2;

namespace EnforcerAlts.Components
{
    internal static class BuffCount
    {
        /// <summary>Adds or removes stacks until the body shows the given count of the buff.</summary>
        public static void Set(CharacterBody body, BuffDef buff, int count)
        {
            if (!body || !buff) return;
            while (body.GetBuffCount(buff) < count) body.AddBuff(buff);
            while (body.GetBuffCount(buff) > count) body.RemoveBuff(buff);
        }
    }
}
