/*
 * Keeps a static catalog of purchasable products keyed by product id and runs the purchase flows
 * as coroutines. Refresh fetches the server's product records, waits for the client bill
 * inventories and keeps only products found in both, copying in their price. Each purchase
 * coroutine steps through a billing or server coroutine inline, then refreshes user data and shows
 * a success or failure message. The catalog is null until Refresh has finished once, so
 * GetData(productId) and the success messages depend on Refresh having run first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class GameBiller: MonoBehaviour {
	/// <summary>
	/// Null until the first Refresh succeeds; after that it holds only ids listed by the server
	/// that also exist in ClientData.billInventories.
	/// </summary>
	private static Dictionary<string,GameBillerRecord> data;
	private static Biller biller;
	public static BuyGemsPanel parent;
	public static Dictionary<string,int> GemBuyCounts;

	private int errorCount = 0;

	// Use this for initialization
	void Start () {
		// The Biller component goes on this same GameObject; each Start overwrites the static
		// reference.
		biller = gameObject.AddComponent<Biller>();
	}
	
	// Update is called once per frame
	void Update () {
	}

	public static Dictionary<string,GameBillerRecord> GetData()
	{
		return data;
	}
	/// <summary>
	/// Returns null for an id not in the catalog, but ContainsKey throws a NullReferenceException
	/// if Refresh has never filled data.
	/// </summary>
	public static GameBillerRecord GetData(string productId){
		if (!data.ContainsKey(productId)) {
			return null;
		}
		return data[productId];
	}
	/// <summary>
	/// Each value from Biller.Purchase is yielded again, so the billing steps run inside this
	/// coroutine and result is filled before it is read. The loading panel is closed on both the
	/// success and the failure branch.
	/// </summary>
	public static IEnumerator Purchase(string productId){

		LobbyMode.instance.LoadingPanel.Show();
		Debug.Log("purchase " + productId);
		Biller.PurchaseResult result = new Biller.PurchaseResult();
		IEnumerator e = Biller.Purchase(productId, result);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		
		if(result.isSuccess) {
			Debug.Log("success: ");
			e = LobbyMode.instance.UpdateUserData();
			while(e.MoveNext()) {
				yield return e.Current;
			}
			// Only the first item of the record is shown; GetData(productId) must be non-null
			// here, so the product must have been in the catalog at the last Refresh.
			LobbyMode.instance.MessageBox.Show("購買成功","獲得"+Caption.Get(GetData(productId).items[0].type)+" "+GetData (productId).items[0].amount+"顆");
		}else{
			Debug.Log("error: "+result.msg);
			// Only the exact message "state CANCEL" gets the cancelled text; every other failure
			// gets the generic one.
			if(result.msg.Equals("state CANCEL")){
				LobbyMode.instance.MessageBox.Show("購買失敗","付款動作已取消");
			}
			else
				LobbyMode.instance.MessageBox.Show("購買失敗","some error");
		}
		LobbyMode.instance.LoadingPanel.Close();
	}

	private static PurchasableItem GetBillItem(string productId){
		return Unibiller.GetPurchasableItemById(productId);
	}

	/// <summary>
	/// The outcome is passed back through p.ok, so the caller must let this coroutine finish before
	/// reading it; a failed server call gives false.
	/// </summary>
	public static IEnumerator PrePurchase(PrePurchaseCheck p,string pID){
		Dictionary<string,object> param = new Dictionary<string, object>();
		param.Add("productId", pID);
		ServerResponseObject response = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("PrePurchaseCheck", param, response);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		if (response.IsFailed) {
			p.ok = false;
			yield break;
		}else{
			p.ok = true;
		}
	}

	public static IEnumerator Refresh(){
		Dictionary<string,object> param = new Dictionary<string, object>();
		ServerResponseObject response = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("GetPurchaseData", param, response);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		if (response.IsFailed) {
			Debug.Log("response.IsFailed" + response.Result);
			yield break;
		}
		var dic = JsonMapper.ToObject<Dictionary<string,GameBillerRecord>>(response.Result);
		// Values yielded by the inventory update are replaced by null, so it advances one frame
		// per step.
		e = ClientData.UpdatingBillInventories();
		while(e.MoveNext()) {
			yield return null;
		}

		// The old catalog is replaced only after both calls succeed; a failed server response
		// leaves the previous data in place.
		GameBiller.data = new Dictionary<string,GameBillerRecord>();

		// If the server lists ids A and B but the inventory has only A, the catalog ends with A
		// priced from the inventory, and B is logged and skipped.
		foreach (var rec in dic) {
			var item = ClientData.billInventories.Find(o=>o.id == rec.Key);
			if(item == null){
				Debug.LogWarning("cant find productid: " + rec.Key);
				continue;
			}
			rec.Value.moneyStr = "￥"+item.price;
			rec.Value.money = item.price;
			GameBiller.data.Add(rec.Key,rec.Value);
		}
	}

	public static IEnumerator PurchaseForGHome(string productId)
	{
		Debug.Log("purchase " + productId);
		bool isRun = false;
		// The order id joins the account id with the current time of day as text.
		string orderId = ClientData.instance.gHomeInfo.accountID.ToString() + System.DateTime.Now.TimeOfDay.ToString(); 
		// The pay callback sets isRun, and the loop below polls it every 0.1 seconds, so the
		// coroutine ends only after the callback has run.
		RalnoTec.GHomeUnityAPI.Pay(orderId, RalnoTec.GHomeUnityAPI.areaId, productId, string.Empty, 
		                              delegate(int code, string unused, System.Collections.Specialized.NameValueCollection info) {
			Debug.Log("Pay 错误码 :" + code + "orderId: " + orderId);
			if (code == 0)
			{
				Debug.Log("支付成功，游戏客户端可以在这里查询游戏服务器是否收到发货通知");
				BaseLobbyMode.instance.UpdateUserData(false);
				int i = 0;
				Dictionary<string,GameBillerRecord> dic = GetData();
				// The amount stays 0 when the product is not in the catalog.
				if(dic.ContainsKey(productId)){
					i =(int)dic[productId].items[0].amount;
				}
				// Ids containing "gem" get the gem message with the amount; all other ids get the
				// service-day message.
				if(productId.Contains("gem"))
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("GetGems") + i + "个！");
				else
					BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("GetServiceDay"));
			}
			else
			{
				Debug.Log("支付暂未成功，这种状态可能是用户未完成支付，也可能是尚未收到渠道的发货通知");
				BaseLobbyMode.instance.OpenMsg(Caption.Get("TradeFail"), Caption.Get("error_iap_contact_us"));
			}
			isRun = true;
		});
		while(!isRun){
			yield return new WaitForSeconds(0.1f);
		}
	}

	public static IEnumerator PurchaseForUIPage(string productId)
	{
		Debug.Log("purchase " + productId);
		Biller.PurchaseResult result = new Biller.PurchaseResult();
		IEnumerator e = Biller.Purchase(productId, result);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		
		if(result.isSuccess) {
			Debug.Log("success: ");
			e = BaseLobbyMode.instance.UpdateUserData(false);
			while(e.MoveNext()) {
				yield return e.Current;
			}
			if(productId.Contains("gem"))
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("GetGems"));
			else
				BaseLobbyMode.instance.OpenMsg(Caption.Get("Success"), Caption.Get("GetServiceDay"));
		}else{
			Debug.Log("iap_error: "+result.msg);
			// The failure message from the biller is used as a caption key; an empty or null
			// caption falls back to the contact-us text.
			string msg = Caption.Get(result.msg);
			if(string.IsNullOrEmpty(msg)){
				msg = Caption.Get("error_iap_contact_us");
			}
			BaseLobbyMode.instance.OpenMsg(Caption.Get("TradeFail"), msg);
		}
	}

	public static IEnumerator GetBuyCount()
	{
		Dictionary<string,object> param = new Dictionary<string, object>();
		ServerResponseObject response = new ServerResponseObject();
		param.Add("UID", ClientData.instance.UserData.UID);
		IEnumerator e = ServerUtil.RESTCall("GetBuyCounts",param,response);
		while(e.MoveNext()) {
			yield return e.Current;
		}
		if(response.IsFailed){
			Debug.Log("response.IsFailed"+response.Result);
			yield break;
		}
		// Replaced only on success, so a failed call keeps the previous counts (null before the
		// first success).
		GemBuyCounts = JsonMapper.ToObject<Dictionary<string, int>>(response.Result);
	}
}
