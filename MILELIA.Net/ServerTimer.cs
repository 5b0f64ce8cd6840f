using System.Windows.Forms;
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using MILELIA.TypeContainer;

namespace MILELIA.Net{
	/// <summary>
	/// Server timer.
	/// </summary>
	public class ServerTimer{
		/// <summary>
		/// The on time callback.
		/// </summary>
		public delegate void OnTimeCallback(DateTime serverTime);

		/// <summary>
		/// The pre load time.
		/// </summary>
		protected DateTime preLoadTime;
		
		/// <summary>
		/// The domain.
		/// </summary>
		private string _domain;
		
		/// <summary>
		/// Gets or sets the domain.
		/// </summary>
		/// <value>The domain.</value>
		public string Domain{
			get{return _domain;}
			set{this._domain=value;}
		}
		
		/// <summary>
		/// The time is load.
		/// </summary>
		protected bool timeIsLoad=false;
		
		/// <summary>
		/// The time difference.
		/// </summary>
		protected double timeDifference=0;
		
		/// <summary>
		/// The seconds of reload.
		/// </summary>
		protected int reloadSeconds=600;
		
		/// <summary>
		/// The hc.
		/// </summary>
		protected IEHttpClient hc=new IEHttpClient();
		
		/// <summary>
		/// Initializes a new instance of the <see cref="MILELIA.Net.ServerTimer"/> class.
		/// </summary>
		/// <param name="domain">Domain.</param>
		/// <param name="reloadMinute">Reload minute.</param>
		public ServerTimer(string domain,int reloadMinute=5){
			this.hc.GetExceptionHtml=true;
			this.hc.AllowAutoRedirect=false;
			this.Domain=domain;
			// The reload interval is given in minutes but compared in seconds; zero or less means
			// the server is queried once and after that only the cached offset is used.
			this.reloadSeconds=reloadMinute*60;
			this.hc.TimeOut=10;
		}
		
		/// <summary>
		/// Gets the server time.
		/// 四百错误不需要重复请求
		/// </summary>
		/// <returns>The server time.</returns>
		// One call at a time, so ShowTime and Countdown on one instance never see a half-loaded offset.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public DateTime GetServerTime() {
			// The server is queried on first use and after each reload interval; otherwise the
			// stored offset from the local clock is used.
			if(!timeIsLoad||(reloadSeconds>0&&(DateTime.Now-preLoadTime).TotalSeconds>=reloadSeconds)){
				DateTime serverTime=this.GetServerTimeNoCache();
				timeIsLoad=true;
				// Offset in seconds between server and local clock, e.g. server 12:00:05 against
				// local 12:00:00 gives +5.
				timeDifference=(serverTime-DateTime.Now).TotalSeconds;
				preLoadTime = DateTime.Now;
				return serverTime;
			}
			else{
				//利用间隔时间差值计算服务器时间，避免反复请求去服务器拿时间
				return DateTime.Now.AddSeconds(this.timeDifference);
			}
		}
		
		/// <summary>
		/// Gets the server time no cache.
		/// </summary>
		/// <returns>The server time no cache.</returns>
		public virtual DateTime GetServerTimeNoCache(){
			var url="http://"+this.Domain+"/123.123";
			while(true){
				DateTime serverTime;
				// The request path does not need to exist: an error page still carries the Date
				// header that gives the time.
				string strHtml=this.hc.Head(url);
				if(strHtml!=null){//获取到错误网页
					//Date:Sat, 02 Jan 2010 12:32:39 GMT
					serverTime=this.hc.LastResponseTime;
				}
				else{
					// Without a response the local clock is used instead.
					serverTime= DateTime.Now;
				}
				// A year before 2010 means the time was not read, so the request is retried with
				// no limit or delay.
				if(serverTime.Year<2010){
					continue;
				}
				return serverTime;
			}
		}
		
		/// <summary>
		/// Shows the time.
		/// </summary>
		/// <param name="control">Control.</param>
		/// <param name="callback">Callback.</param>
		/// <param name="timeFormat">Time format.</param>
		/// <param name="sleep">Sleep.</param>
		public void ShowTime(Label control,OnTimeCallback callback=null,string timeFormat="yyyy-MM-dd HH:mm:ss",int sleep=1000){
			// Runs on a background thread so the window stays responsive, and Invoke hands the
			// label update to the UI thread; Invoke errors, such as after the form closes, are
			// ignored and the loop goes on.
			var th=new Thread(()=>{
				while(true){
					DateTime time=this.GetServerTime();
					try{
						control.Invoke(new VoidFun(()=>{
							control.Text=time.ToString(timeFormat);
						}));
					}
					catch{
					}
					
					if(callback!=null){
						callback(time);
					}
					Thread.Sleep(sleep);
				}
			});
			th.IsBackground=true;
			th.Start();
		}
		
		/// <summary>
		/// Gets the string countdown.
		/// </summary>
		/// <returns>The string countdown.</returns>
		/// <param name="sec">Sec.</param>
		private string GetStrCountdown(int sec){
			string str="";
			int rSec=sec;
			// Hours and minutes appear only when needed, but once hours appear minutes are always
			// shown: 3725 gives "1时2分5秒", 65 gives "1分5秒", 5 gives "5秒".
			if(rSec>=3600){
				str+=(rSec/3600).ToString()+"时";
				rSec%=3600;
			}
			if(rSec>=60||str!=""){
				str+=(rSec/60).ToString()+"分";
				rSec%=60;
			}
			str+=rSec.ToString()+"秒";
			return str;
		}
		
		/// <summary>
		/// Countdown the specified control, targetTime, callback and sleep.
		/// </summary>
		/// <param name="control">Control.</param>
		/// <param name="targetTime">Target time.</param>
		/// <param name="callback">Callback.</param>
		/// <param name="sleep">Sleep.</param>
		public void Countdown(Label control,DateTime targetTime,OnTimeCallback callback=null,int sleep=1000){
			var th=new Thread(()=>{
				while(true){
					try{
						DateTime time=this.GetServerTime();
						// The loop ends once the target is passed, and any error, including a
						// closed label, also stops it.
						int leftSec=(int)(targetTime-time).TotalSeconds;
						if(leftSec<0)
							return;
						string showTime=this.GetStrCountdown(leftSec);
						control.Invoke(new VoidFun(()=>{
							control.Text=showTime;
						}));
						if(callback!=null){
							callback(time);
						}
					}
					catch{
						return;
					}
					Thread.Sleep(sleep);
				}
			});
			th.IsBackground=true;
			th.Start();
		}
	}
}
