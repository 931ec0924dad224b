/*
 * A rune held at some level. Its rune, name and skill are looked up in the registries on each
 * access, and JsonIgnore keeps the looked-up properties out of serialized JSON.
 */
using Newtonsoft.Json;

namespace ElementalKingdoms.core
{
    public class UserRune
    {
        public int RuneId { get; set; }
        public int Level { get; set; }

        [JsonIgnore]
        public Rune BaseRune { get { return Rune.Get(RuneId); } }

        [JsonIgnore]
        public string Name { get { return BaseRune.Name; } }

        /// <summary>
        /// The rune's skill at this rune's level.
        /// </summary>
        public Skill GetSkill()
        {
            // Level indexes Skills directly, so a level beyond the array throws
            // IndexOutOfRangeException.
            return Skill.Get(BaseRune.Skills[Level]);
        }
    }
}
