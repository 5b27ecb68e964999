/*
 * One entry of Services.All: a key for its saved mode, the name and hint the services page shows,
 * and the domains that the core's route rules send by that mode.
 */
namespace NorviZa
{
    public class Svc
    {
        public readonly string Key, Name, Hint;
        public readonly string[] Domains;

        public Svc(string key, string name, string hint, string[] domains)
        {
            Key = key; Name = name; Hint = hint; Domains = domains;
        }
    }
}
