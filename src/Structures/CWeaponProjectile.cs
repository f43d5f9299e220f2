/*
 * Internal wrapper holding only its asset ID; Type stays unset.
 */
namespace Retro.Structures
{
    class CWeaponProjectile : CStructure
    {
        public CWeaponProjectile(ulong AssetID)
        {
            this.AssetID = AssetID;
        }
    }
}
