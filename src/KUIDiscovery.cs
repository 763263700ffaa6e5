/*
 * While active, each frame shows or hides the previous and next arrow buttons of the daily
 * discovery page (type 0) or the guild discovery page (type 1), based on the scroll view's x
 * position. CheckNeedAddPercent is a separate static check. For a node id and discovery type, it
 * decides from the node's status, consumption lists, lock state and node type whether releasing
 * the node adds to the barren value.
 */
using UnityEngine;

public class KUIDiscovery : MonoBehaviour
{
    public GameObject questsGOBJ;

	public UIScrollView scrollView;

	public int discoveryType;
	
	public void Update()
	{


		//DAY
		if(discoveryType == 0)
		{
			if(this.gameObject.activeSelf){
			// Previous is hidden within 15 units of the start and next at -1024 or below; at x
			// -500 both are shown.
			if (this.scrollView.transform.localPosition.x>= -15) 
			{
				KMainUI.Instance().pgDiscovery.btnDiscoveryPrev.SetActive(false);
			}
			else
			{
				KMainUI.Instance().pgDiscovery.btnDiscoveryPrev.SetActive(true);
			}

			if(this.scrollView.transform.localPosition.x<= -1024)
			{
				KMainUI.Instance().pgDiscovery.btnDiscoveryNext.SetActive(false);
			}
			else
			{
				KMainUI.Instance().pgDiscovery.btnDiscoveryNext.SetActive(true);
			}

			} 

		}
		else if(discoveryType == 1)
		{
			if(this.gameObject.activeSelf){
				if (this.scrollView.transform.localPosition.x>= -15) 
				{
					KMainUI.Instance().pgGuildDiscovery.btnDiscoveryPrev.SetActive(false);
				}
				else
				{
					KMainUI.Instance().pgGuildDiscovery.btnDiscoveryPrev.SetActive(true);
				}
				
				// The guild page scrolls further, so its next button hides at -1623.
				if(this.scrollView.transform.localPosition.x<= -1623)
				{
					KMainUI.Instance().pgGuildDiscovery.btnDiscoveryNext.SetActive(false);
				}
				else
				{
					KMainUI.Instance().pgGuildDiscovery.btnDiscoveryNext.SetActive(true);
				}
				
			}
		}
	}

	/// <summary>
	/// 释放的时候需要增加荒芜值
	/// </summary>
	/// <returns><c>true</c>, if need add percent was checked, <c>false</c> otherwise.</returns>
	/// <param name="nId">N identifier.node Id</param>
	/// <param name="dType">D type.探索类型 discovery Type	0：日常探索，1：工会探索	</param>
	public static bool CheckNeedAddPercent(string nId,int dType = 0)
	{
		// An unknown node is treated as status 0, and the method returns false.
		KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(nId,dType);
		int status = node != null ? node.nodeStatus : 0;


		//日常探索 探索结束 荒芜值增加
		if(node != null)
		{
			// Daily nodes: status 1 returns true, any other non-zero status false, and status 0
			// true only when the node consumes HP or fury.
			if(node.discoveryType == 0)
			{
				//探索中 status 1
				if(status == 1)
				{
					return true;
				}

				if(status != 0)
				{
					return false;
				}

				//消耗生命的
				if(node.consumeHp != null && node.consumeHp.Count >0)
				{
					return true;
				}

				//消耗英雄怒气的
				if(node.emFury != null && node.emFury.Count>0)
				{
					return true;
				}
			}
			//工会探索 探索完成开始活动的增加荒芜
			else if(node.discoveryType == 1)
			{
				//探索中 id为2、3时 不增加
				if(status == 2 || status == 3)
				{
					// Guild nodes: status 2 or 3 returns false; otherwise locked or consuming
					// nodes return true, then type 2 or 3 nodes at status 0 and type 3 nodes at
					// status 1.
					return false;
				}

				//处于锁定状态的点
				if (node.CheckIsLock())
				{
					return true;
				}

				//消耗
				if (node.consumeHp != null && node.consumeHp.Count > 0)
				{
					return true;
				}
				if (node.emFury != null && node.emFury.Count > 0)
				{
					return true;
				}
				//无消耗的生产点
				if(node.nodeStatus == 0)
				{
					if(node.nodeType == 2 || node.nodeType == 3)
					{
						return true;
					}
				}

				//能源矿  探索中 需要扣除
				if(node.nodeType == 3 && node.nodeStatus == 1)
				{
					return true;
				}

			}
		}
		// Nodes of any other discovery type, and checks that match no rule, end here.
		return false;
	}
}
