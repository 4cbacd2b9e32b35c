/*
 * Turns parrot text keys into fixed English strings through one shared instance. Localize does no
 * lookup beyond its switch.
 */
namespace RenlaFen.Parrots
{
    internal sealed class Localization
    {
        internal static readonly Localization instance = new Localization();

        internal string Localize(string key)
        {
            // Unknown keys fall back as follows: "$foo" becomes "foo", "foo" stays "foo", and null
            // returns null because the null-conditional result is not true.
            return key switch
            {
                "$parrot_dismount" => "Return to Flight",
                "$parrot_call_down" => "Call Down",
                "$parrot_hold" => "Hold",
                "$parrot_shoulder" => "Perch on Shoulder",
                "$parrot_whistle" => "You whistle for your parrot",
                "$parrot_call_shoulder" => "You call your parrot to your shoulder",
                "$parrot_perched" => "Parrot perched on shoulder",
                "$parrot_hatching" => "Hatching",
                "$item_parrotegg" => "Parrot Egg",
                "$enemy_parrot1" => "Macaw",
                _ => key?.StartsWith("$") == true ? key.Substring(1) : key
            };
        }
    }
}
