/*
 * Holds one faction's card tallies for a hand, split into normal and prismatic cards plus blocked
 * versions of each. Ordering compares faction IDs only, so sorting these values orders factions by
 * ID and ignores every count.
 */
using UnityEngine;

public class FactionCount : System.IComparable
{
    // Propriétés
    private int factionID;
    private int normalCount;
    private int prismaticCount;
    private int blockedNormalCount;
    private int blockedPrismaticCount;

    public int FactionID => factionID;

    public int NormalCount
    {
        get { return normalCount; }
        set { this.normalCount = value; }
    }

    public int PrismaticCount
    {
        get { return prismaticCount; }
        set { this.prismaticCount = value; }
    }

    public int BlockedNormalCount
    {
        get { return blockedNormalCount; }
        set { this.blockedNormalCount = value; }
    }

    public int BlockedPrismaticCount
    {
        get { return blockedPrismaticCount; }
        set { this.blockedPrismaticCount = value; }
    }

    /// <summary>
    /// Only the two unblocked counts are taken from the second and third arguments; both blocked
    /// counts start at zero and callers increment them afterwards.
    /// </summary>
    public FactionCount(int id, int nC, int pC)
    {
        factionID = id;
        normalCount = nC;
        prismaticCount = pC;
    }

    // Méthodes de l'interface IComparable
    public int CompareTo(object obj)
    {
        if (obj == null) return 1; // null est plus petit que toute autre instance
        if (obj is FactionCount comparedFaction)
        {
            // The result is the ID difference: faction 5 against faction 3 gives 2, so 5 sorts
            // after 3 and OrderByDescending lists 5 first.
            return this.factionID - comparedFaction.factionID;
        }
        else
        {
            return 1; // Si l'objet n'est pas de type FactionCount, retourner 1
        }
    }
}
