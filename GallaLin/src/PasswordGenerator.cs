/*
 * Generates random passwords or hyphen-joined word phrases from options kept in a JSON file, and
 * provides WPF dialogs for editing those options, entering a name or four-digit PIN, and changing
 * the master password. The settings dialog loads options through PasswordGenerator.Load and writes
 * them through Save, and both Save and Generate run Validate first. PinGracePeriod maps a stored
 * setting onto a fixed table of delays. The vault dialogs set DialogResult only after their own
 * input checks pass; callers read the exposed values and can then wipe the fields with
 * ClearSecrets.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace GallaLin;
internal static class PasswordGenerator
{
 /// <summary>
 /// Phrase words are drawn independently from this list, so a word can repeat within one phrase.
 /// </summary>
 static readonly string[] Words="acorn amber anchor apple april arch arrow atlas autumn badge bamboo basil beach beacon berry birch blade bloom blue board boat bone book boot bowl branch brass bread breeze brick bridge brook brown brush bubble bucket cabin cactus cake calm camel candle canoe canvas canyon cargo cedar cello cherry chess chest circle clay cliff cloud clover coast cocoa comet coral cotton crane creek crown crystal cube daisy dawn deer delta desert diamond dove dragon dream drum dune eagle earth echo elm ember emerald falcon feather fern field finch fire flame flint flower flute foam forest fox frost fruit galaxy garden gate gem ginger glass globe gold goose grape grass green grove guitar harbor hare hawk hazel heart hedge heron hill honey horse ice indigo ink island ivory jade jasmine jet jewel jungle kettle kite kiwi ladder lake lamp lantern lark leaf lemon light lily lime linen lion lotus maple marble meadow melon metal mint mist moon moss mouse mountain mug music nest night north nut oak ocean olive onyx opal orange orbit orchid otter owl oyster palm panda paper peach pearl pebble pepper petal piano pine pink planet plum pond poppy prism pumpkin quail quartz queen quiet rabbit rain raven reed reef river robin rock rose ruby sail sage sand satin scarlet sea seed shade shell shore silver sky slate snow soap solar song south space spark spice spring spruce square star steam steel stone storm stream sugar summer sun sunset surf swan swift table tea thorn tiger timber toast topaz tower trail tree tulip turtle valley velvet violet walnut warm wave wax wheat white willow wind wing winter wolf wood wool wren yellow zebra zinc".Split(' ');
 /// <summary>
 /// Any read, parse or validation failure falls back to the defaults: 24 characters, upper, lower,
 /// digits and symbols on, ambiguous characters left out, character mode, 10 words.
 /// </summary>
 internal static GeneratorOptions Load(string path){try{var o=JsonSerializer.Deserialize<GeneratorOptions>(File.ReadAllText(path))??new GeneratorOptions(24,true,true,true,true,true,false,10);Validate(o);return o;}catch{return new GeneratorOptions(24,true,true,true,true,true,false,10);}}
 /// <summary>
 /// Validate runs before any disk access, so bad options throw without touching the file. The JSON
 /// goes to a uniquely named temp file beside the target and is then moved over it, so the target
 /// is never left half-written. The finally removes the temp file if the move did not happen.
 /// </summary>
 internal static void Save(string path,GeneratorOptions o){Validate(o);Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,JsonSerializer.Serialize(o));File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// Both ranges are inclusive and are checked in either mode, so a Length of 7 is rejected even
 /// when only a phrase is wanted.
 /// </summary>
 internal static void Validate(GeneratorOptions o){if(o.Length is<8 or>128||o.Words is<6 or>16)throw new ArgumentException("Длина: 8–128 символов; фраза: 6–16 слов.");if(!o.Phrase&&!o.Upper&&!o.Lower&&!o.Digits&&!o.Symbols)throw new ArgumentException("Выберите хотя бы один набор символов.");}
 /// <summary>
 /// The first sets.Count positions each draw from a different chosen set, which guarantees at least
 /// one character per set because Length is at least 8. The remaining positions draw from the
 /// concatenation of all sets. The Fisher–Yates shuffle then moves those guaranteed characters away
 /// from the front. For example, with upper and digits, length 8 and ambiguous characters excluded:
 /// chars[0] comes from 24 letters, chars[1] from 8 digits, and chars[2..7] from all 32. The buffer
 /// is cleared after the string is built.
 /// </summary>
 internal static string Generate(GeneratorOptions o){Validate(o);if(o.Phrase)return string.Join('-',Enumerable.Range(0,o.Words).Select(_=>Words[RandomNumberGenerator.GetInt32(Words.Length)]));var sets=new List<string>();if(o.Upper)sets.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");if(o.Lower)sets.Add("abcdefghijklmnopqrstuvwxyz");if(o.Digits)sets.Add("0123456789");if(o.Symbols)sets.Add("!@#$%&*-_+=?.,:;");if(o.ExcludeAmbiguous)sets=sets.Select(s=>new string(s.Where(c=>!"0O1Il|".Contains(c)).ToArray())).ToList();var all=string.Concat(sets);var chars=new char[o.Length];try{for(int i=0;i<chars.Length;i++){var set=i<sets.Count?sets[i]:all;chars[i]=set[RandomNumberGenerator.GetInt32(set.Length)];}for(int i=chars.Length-1;i>0;i--){int j=RandomNumberGenerator.GetInt32(i+1);(chars[i],chars[j])=(chars[j],chars[i]);}return new(chars);}finally{Array.Clear(chars);}}
}
internal sealed class GeneratorSettingsDialog:FormDialog
{
 /// <summary>
 /// Sync enables the word count only in phrase mode and the character controls only in character
 /// mode. It is called once with null arguments to set the initial state. Disabled controls still
 /// hold values, and those values are saved, which keeps the other mode's settings. Non-integer
 /// text throws; out-of-range numbers throw from Save. DialogResult is set only after Save returns.
 /// </summary>
 internal GeneratorSettingsDialog(System.Windows.Window owner,string path):base(owner,"Генератор паролей",460){System.Windows.Controls.CheckBox Check(string label,bool value){var c=new System.Windows.Controls.CheckBox{IsChecked=value,Content=label,Margin=new System.Windows.Thickness(0,8,0,0)};Fields.Children.Add(c);return c;}var o=PasswordGenerator.Load(path);var mode=Field("Режим",new System.Windows.Controls.ComboBox{ItemsSource=new[]{"Случайные символы","Фраза из случайных английских слов"},SelectedIndex=o.Phrase?1:0});var len=Field("Длина пароля (8–128)",new System.Windows.Controls.TextBox{Text=o.Length.ToString(),MaxLength=3});var up=Check("Заглавные A–Z",o.Upper);var lo=Check("Строчные a–z",o.Lower);var di=Check("Цифры",o.Digits);var sy=Check("Спецсимволы",o.Symbols);var ex=Check("Исключать похожие 0 O 1 I l",o.ExcludeAmbiguous);var wc=Field("Количество слов (6–16, рекомендуется 10 и больше)",new System.Windows.Controls.TextBox{Text=o.Words.ToString(),MaxLength=2});void Sync(object?a,System.Windows.Controls.SelectionChangedEventArgs e){var phrase=mode.SelectedIndex==1;wc.IsEnabled=phrase;len.IsEnabled=up.IsEnabled=lo.IsEnabled=di.IsEnabled=sy.IsEnabled=ex.IsEnabled=!phrase;}mode.SelectionChanged+=Sync;Sync(null,null!);Label("Фраза выбирается из встроенного словаря, слова соединяются дефисом. Настройки сохраняются только на этом компьютере. Генератор заменяет пароль по нажатию кнопки в аккаунте.");Action("Отмена",Close,false);Action("Сохранить",()=>{if(!int.TryParse(len.Text,out var l)||!int.TryParse(wc.Text,out var w))throw new ArgumentException("Введите целые числа.");PasswordGenerator.Save(path,new(l,up.IsChecked==true,lo.IsChecked==true,di.IsChecked==true,sy.IsChecked==true,ex.IsChecked==true,mode.SelectedIndex==1,w));DialogResult=true;},true);Finish();EscapeClose();}
}
internal static class PinGracePeriod
{
 /// <summary>
 /// Seconds paired with display labels; -1 is the entry whose label means until the application
 /// exits.
 /// </summary>
 internal static readonly (int Seconds,string Label)[] Options={(0,"Сразу"),(300,"Через 5 минут"),(900,"Через 15 минут"),(3600,"Через час"),(28800,"Через 8 часов"),(86400,"Через день"),(-1,"Никогда до выхода из приложения")};
 /// <summary>
 /// A value is accepted only if it parses and equals a listed entry, so "900" gives 900 but "600"
 /// or an unset value gives 0.
 /// </summary>
 internal static int Read(Store store){return int.TryParse(store.Setting("passwords.hideGraceSeconds","0"),out var s)&&Options.Any(o=>o.Seconds==s)?s:0;}
}
/// <summary>
/// Serves both as a plain text prompt and as a PIN prompt; pin decides which control is shown and
/// read.
/// </summary>
internal sealed class VaultOptionsDialog:FormDialog
{
 /// <summary>
 /// Undo is disabled so that typed text is not kept in an undo history.
 /// </summary>
 readonly System.Windows.Controls.TextBox text=new(){IsUndoEnabled=false,MaxLength=4096};
 readonly System.Windows.Controls.PasswordBox secret=new();
 readonly bool pin;
 internal string Value=>pin?secret.Password:text.Text;
 internal VaultOptionsDialog(System.Windows.Window owner,string title,bool pin,string initial="",string fieldLabel="Название папки"):base(owner,title,440)
 {this.pin=pin;Loaded+=(_,_)=>{if(pin)secret.Focus();else{text.Focus();text.SelectAll();}};
  if(pin){Field("Четыре цифры PIN",secret);secret.MaxLength=4;Label("Только этот профиль Windows. PIN не защищает от вредоносных программ и не заменяет мастер-пароль.");}else{text.Text=initial;Field(fieldLabel,text);}
  // A PIN must be exactly four ASCII digits, so "12a4" or "123" shows the error. Whitespace-only
  // text closes nothing and shows no error.
  Action("Отмена",()=>Close(),false);Action("Сохранить",()=>{if(pin&&(Value.Length!=4||Value.Any(c=>c<'0'||c>'9'))){Error.Text="Введите четыре цифры.";return;}if(Value.Trim().Length==0)return;DialogResult=true;},true);Finish();EscapeClose();}
 internal void ClearSecrets(){secret.Clear();text.Clear();}
}
internal sealed class VaultMasterDialog:FormDialog
{
 /// <summary>
 /// Old and New are read by the caller; confirm only serves the match check below.
 /// </summary>
 internal readonly System.Windows.Controls.PasswordBox Old=new();
 internal readonly System.Windows.Controls.PasswordBox New=new();
 readonly System.Windows.Controls.PasswordBox confirm=new();
 internal VaultMasterDialog(System.Windows.Window owner):base(owner,"Сменить мастер-пароль",440)
 {Field("Текущий мастер-пароль",Old);Field("Новая мастер-фраза · минимум 8 символов",New);Field("Повторите новую мастер-фразу",confirm);Label("Прежний PIN будет отключён. Старые резервные копии останутся защищены прежним мастер-паролем.");
  // SecurePassword.Length gives the character count for the 8-character minimum. The current
  // password is not checked here.
  Action("Отмена",()=>Close(),false);Action("Изменить",()=>{if(New.SecurePassword.Length<8||New.Password!=confirm.Password){Error.Text="Новые мастер-фразы должны совпадать: минимум 8 символов.";return;}DialogResult=true;},true);Finish();EscapeClose();}
 /// <summary>
 /// Wipes all three boxes, so the caller must read Old and New before calling this.
 /// </summary>
 internal void ClearSecrets(){Old.Clear();New.Clear();confirm.Clear();}
}
