// Stand-in for the game: one hit as the health tracker takes it: how much, of what kind, where, and
// from whom.
namespace Ascent.Entities
{
    public class DamageData
    {
        public float Amount;
        public float Penetration;
        public DamageTypeDec Type;
        /// <summary>The body part hit; null lets the health tracker pick one.</summary>
        public string HitPart;
        public Entity Shooter;
        public string ReportLabel;
    }
}
