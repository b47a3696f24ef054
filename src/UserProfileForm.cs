/*
 * A dialog that loads the account profile with the stored token and device id once it is shown,
 * lets the user edit the name, bio and avatar, and sends the edits back with the loaded profile's
 * revision. A chosen avatar file is kept as a full-size bitmap. CropAvatar turns it into a
 * 192-pixel JPEG data URL at the trackbar's zoom, stores it in _avatarChange and shows it through
 * SetAvatar. Busy disables input while a request runs and blocks overlapping loads and saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AStockFloatWatch {
public sealed class UserProfileForm : BufferedDialog {
 /// <summary>
 /// _avatarChange is null when the avatar is unchanged, empty to reset it to the default, or a data
 /// URL for a new image. _profile stays null until a load succeeds, which keeps saving disabled.
 /// </summary>
 readonly AuthApiClient _api; readonly AuthLocalState _state; UserProfileData _profile; Image _original; string _avatarChange;
 readonly PictureBox _avatar=new PictureBox(); readonly TextBox _name=new TextBox(), _bio=new TextBox();
 readonly Label _status=new Label(); readonly TrackBar _zoom=new TrackBar(); readonly Button _choose=new RoundedButton(), _remove=new RoundedButton(), _save=new RoundedButton(), _reload=new RoundedButton(), _cancel=new RoundedButton();
 bool _busy;
 public UserProfileForm(AuthApiClient api,AuthLocalState state){
  _api=api;_state=state;Text="用户设置 - 盯盘喵";Font=new System.Drawing.Font("Microsoft YaHei UI",9.5f);StartPosition=FormStartPosition.CenterParent;ClientSize=new Size(520,566);
  MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=false;AddLabel("YOUR PROFILE",26,17,450,20,9f,System.Drawing.FontStyle.Regular);
  AddLabel("让每次交流，都认得你。",26,42,465,32,19f,System.Drawing.FontStyle.Bold);_avatar.SetBounds(26,95,104,104);_avatar.SizeMode=PictureBoxSizeMode.Zoom;
  // Clips the picture box to a rounded square; the path is only needed while the region is built.
  _avatar.BorderStyle=BorderStyle.None;using(var p=RoundedPanel.RoundedShape(new Rectangle(0,0,104,104),20))_avatar.Region=new Region(p);Controls.Add(_avatar);
  _choose.Text="选择头像";_choose.SetBounds(150,99,110,33);_choose.Click+=(s,e)=>ChooseAvatar();
  // Dropping the original bitmap stops the trackbar from re-cropping an image the user has just
  // discarded.
  _remove.Text="恢复默认头像";_remove.SetBounds(150,142,110,31);_remove.Click+=(s,e)=>{_avatarChange="";if(_original!=null){_original.Dispose();_original=null;}_zoom.Enabled=false;_zoom.Visible=false;SetAvatar(null);SetStatus("将恢复默认头像，保存后生效。");};
  AddLabel("自动居中裁切为正方形。\r\n选择后可调整缩放。",283,104,210,47,9f);
  // The zoom is a percentage from 100 to 300, hidden until an image is chosen.
  _zoom.Minimum=100;_zoom.Maximum=300;_zoom.Value=100;_zoom.TickStyle=TickStyle.None;_zoom.SetBounds(279,156,214,33);_zoom.Enabled=false;_zoom.Visible=false;_zoom.ValueChanged+=(s,e)=>CropAvatar();Controls.Add(_zoom);
  // MaxLength is looser than the stated limit; SaveAsync enforces the real 2–20 count in text
  // elements.
  AddLabel("用户名",26,221,270,20,10f,FontStyle.Bold);AddLabel("2–20 个字符",354,222,140,20,9f);_name.SetBounds(26,250,468,30);_name.MaxLength=40;_name.AccessibleName="用户名";
  AddLabel("用于帖子和回复中的展示，登录仍使用手机号。",26,287,468,22,9f);AddLabel("个人简介（选填）",26,323,300,23,10f,FontStyle.Bold);
  AddLabel("最多120字",378,324,116,20,9f);_bio.SetBounds(26,352,468,76);_bio.Multiline=true;_bio.MaxLength=240;_bio.ScrollBars=ScrollBars.Vertical;_bio.AccessibleName="个人简介";
  _status.SetBounds(26,442,468,49);_status.Text="正在读取账号资料…";
  _reload.Text="重新读取";_reload.SetBounds(26,510,110,34);_reload.Click+=async(s,e)=>await LoadProfileAsync();
  _cancel.Text="关闭";_cancel.SetBounds(283,510,90,34);_cancel.Click+=(s,e)=>Close();_save.Text="保存修改";_save.SetBounds(384,510,110,34);_save.Enabled=false;_save.Click+=async(s,e)=>await SaveAsync();
  Controls.AddRange(new Control[]{_choose,_remove,_name,_bio,_status,_reload,_cancel,_save});CancelButton=_cancel;DesktopTheme.Apply(this);DesktopTheme.Primary(_save);
  _avatar.BackColor=DesktopTheme.Surface;_status.ForeColor=DesktopTheme.Secondary;foreach(var c in Controls)if(c is Label label)label.BackColor=Color.Transparent;foreach(var c in Controls)if(c is Label label&&label.Font.Bold)label.ForeColor=DesktopTheme.Ink;DesktopTheme.ApplyDialogChrome(this,"用户设置");SetAvatar(null);
  // Loading waits for Shown so the dialog is already visible during the request.
  Shown+=async(s,e)=>await LoadProfileAsync();
 }
 void AddLabel(string text,int x,int y,int width,int height,float size,FontStyle style=FontStyle.Regular){Controls.Add(new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),Font=new System.Drawing.Font("Microsoft YaHei UI",size,style),AutoEllipsis=true});}
 /// <summary>
 /// Async continuations can finish after the form closes, so writes to a disposed form are skipped.
 /// </summary>
 void SetStatus(string text,bool error=false){if(IsDisposed)return;_status.Text=text;_status.ForeColor=error?Color.FromArgb(164,65,43):DesktopTheme.Secondary;}
 void Busy(bool value){_busy=value;foreach(Control control in new Control[]{_choose,_remove,_name,_bio,_save,_reload,_cancel})control.Enabled=!value;_zoom.Enabled=!value&&_original!=null;}
 /// <summary>
 /// A successful load discards any pending avatar edit. A failed load keeps the earlier _profile,
 /// so saving stays enabled if an earlier load worked.
 /// </summary>
 async Task LoadProfileAsync(){if(_busy)return;Busy(true);SetStatus("正在读取账号资料…");try{var p=await _api.GetProfileAsync(_state.token,_state.deviceId);if(IsDisposed)return;_profile=p;_name.Text=p.userName;_bio.Text=p.bio??"";_avatarChange=null;if(_original!=null){_original.Dispose();_original=null;}SetAvatar(p.avatarDataUrl);SetStatus("网页与客户端共用这份用户资料。");}
  catch(Exception ex){SetStatus(ex.Message,true);}finally{if(!IsDisposed){Busy(false);_save.Enabled=_profile!=null;}}
 }
 /// <summary>
 /// Decodes the text after the first comma of a data URL and copies it into a new Bitmap so the
 /// stream can close. A missing or undecodable value falls back to the default avatar, and the
 /// replaced image is disposed after the swap.
 /// </summary>
 void SetAvatar(string encoded){Image image=null;try{if(!string.IsNullOrEmpty(encoded)){var comma=encoded.IndexOf(',');var data=Convert.FromBase64String(encoded.Substring(comma+1));using(var stream=new MemoryStream(data))using(var source=Image.FromStream(stream))image=new Bitmap(source);}}catch{}if(image==null)image=DefaultUserAvatar.Create(104);var previous=_avatar.Image;_avatar.Image=image;if(previous!=null)previous.Dispose();}
 /// <summary>
 /// Rejects files over 15 MB and images over 40 million pixels, so 8000×6000 (48 million) fails.
 /// Zoom resets to 100 and CropAvatar runs explicitly, because the value may already be 100 and no
 /// change event would fire.
 /// </summary>
 void ChooseAvatar(){using(var d=new OpenFileDialog{Title="选择头像",Filter="头像图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif",CheckFileExists=true})if(d.ShowDialog(this)==DialogResult.OK)try{if(new FileInfo(d.FileName).Length>15L*1024*1024)throw new Exception("请选择15MB以内的图片。");using(var s=File.OpenRead(d.FileName))using(var source=Image.FromStream(s)){if((long)source.Width*source.Height>40000000L)throw new Exception("图片尺寸过大，请选择较小的图片。");if(_original!=null)_original.Dispose();_original=new Bitmap(source);}_zoom.Value=100;_zoom.Enabled=true;_zoom.Visible=true;CropAvatar();}catch(Exception ex){SetStatus("无法读取头像："+ex.Message,true);}}
 /// <summary>
 /// side = shorter edge ÷ (zoom/100). For 1200×800 at zoom 200, side is 400 and the source square
 /// is (400,200,400,400), centred and scaled to 192×192.
 /// </summary>
 void CropAvatar(){if(_original==null)return;using(var b=new Bitmap(192,192))using(var g=Graphics.FromImage(b)){g.Clear(DesktopTheme.Surface);g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;float side=Math.Min(_original.Width,_original.Height)/(_zoom.Value/100f);g.DrawImage(_original,new Rectangle(0,0,192,192),new RectangleF((_original.Width-side)/2,(_original.Height-side)/2,side,side),GraphicsUnit.Pixel);using(var m=new MemoryStream()){b.Save(m,ImageFormat.Jpeg);_avatarChange="data:image/jpeg;base64,"+Convert.ToBase64String(m.ToArray());SetAvatar(_avatarChange);}}SetStatus("头像预览已更新，保存后生效。");}
 /// <summary>
 /// Lengths are counted in text elements after trimming: 2–20 for the name and at most 120 for the
 /// bio. After a successful save _avatarChange is cleared, so a second save does not resend the
 /// avatar.
 /// </summary>
 async Task SaveAsync(){if(_busy||_profile==null)return;var name=_name.Text.Trim();var bio=_bio.Text.Trim();int nameLength=new System.Globalization.StringInfo(name).LengthInTextElements;if(nameLength<2||nameLength>20){SetStatus("用户名请填写2至20个字符。",true);return;}if(new System.Globalization.StringInfo(bio).LengthInTextElements>120){SetStatus("个人简介最多120字。",true);return;}Busy(true);SetStatus("正在保存…");try{var p=await _api.UpdateProfileAsync(_state.token,_state.deviceId,name,bio,_avatarChange,_profile.revision);if(IsDisposed)return;_profile=p;_avatarChange=null;SetStatus("已保存，网页与客户端使用同一份资料。");}catch(Exception ex){SetStatus(ex.Message,true);}finally{if(!IsDisposed)Busy(false);}}
 /// <summary>
 /// Disposes the preview and the original bitmap, both of which this form created.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){_avatar.Image?.Dispose();_original?.Dispose();}base.Dispose(disposing);}
}
}
