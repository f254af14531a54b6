/*
 * Holds clan progress counts. Four pair a value with its Total field, while Im and Since stand
 * alone; all default to zero.
 */
namespace UR.Game.Screens.ClanPopup
{
    public struct ClanProgress
    {
        public int Chars;
        public int CharsTotal;
        public int Prisma;
        public int PrismaTotal;
        public int Cr;
        public int CrTotal;
        public int Rp;
        public int RpTotal;
        public int Im;
        public int Since;
    }
}
