/*
 * A fuel chest accepts only coal or wood, and only when the deposit plus one slot kept for a
 * burning item fits. The long sum cannot overflow.
 */
namespace Airships.Core{public static class FuelChestRules{public static bool Accepts(string name){return name=="$item_coal"||name=="$item_wood";}
public static bool CanDeposit(string name,int amount,int stored,int capacity,bool burning){return Accepts(name)&&amount>0&&stored>=0&&capacity>0&&stored+(long)amount+(burning?1:0)<=capacity;}}}
