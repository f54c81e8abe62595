/*
 * Edits a role's eye, lip, face and hand keys and builds the picture panels used to pick them. The
 * pose lanes are read from the role's bin with PoseKeysOf, changed as plain lists, and written
 * back with SetPoseKeys, which composes them into the bin again and drops the cached clip. Eye
 * keys go through EyeKeysOf and SetEyeKeys, which writes the role's separate eyes file and its
 * settings entry. Most edits act on the panel's role and current frame (FaceRole, KeyFrame) and
 * run inside Change; failures from picking are shown as the main message rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Alrovio.App.Services;
using Alrovio.App.Views;
using Alrovio.Core.Model;
using Alrovio.Core.Pose;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

public partial class EditorViewModel
{
    //a role's eye keys, sorted and written to its eyes file; no keys drops the file
    private void SetEyeKeys(int role, List<EyeKey> keys)
    {
        RoleDoc doc = Part.Roles[role];
        // the list is sorted in place, so the caller's list is left in frame order too.
        keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        // an empty list deletes both the eye track and the "eyes" setting, so the role falls back
        // to having no eyes file at all.
        if (keys.Count == 0)
        {
            doc.Eyes = null;
            doc.Settings.Remove("eyes");
            return;
        }
        doc.Eyes = EyeTrack.Write(LastFrameOf(doc.BinFile), keys, keys);
        // the file name is derived from the bin's name without its extension, with " eyes.bin"
        // appended.
        doc.Settings["eyes"] = Path.GetFileNameWithoutExtension(doc.BinFile) + " eyes.bin";
    }

    //what the eyes are at a frame: between keys they blend, before the first
    //and after the last key they hold it
    private static EyeKey EyesAt(List<EyeKey> keys, int frame)
    {
        // with no keys the rest look (0, EyeRestY, 0) is returned at the asked frame.
        if (keys.Count == 0)
        {
            return new EyeKey(frame, 0, EyeRestY, 0);
        }
        // this relies on the keys being in frame order, as SetEyeKeys writes them: keys[0] is
        // taken as the earliest key.
        EyeKey prev = keys.LastOrDefault(k => k.Frame <= frame);
        EyeKey next = keys.FirstOrDefault(k => k.Frame >= frame);
        // before the first key, the first key's look is held; only its frame is changed to the
        // asked one.
        if (keys.All(k => k.Frame > frame))
        {
            EyeKey first = keys[0];
            first = first with { Frame = frame };
            return first;
        }
        // checking prev.Frame == next.Frame covers a key exactly on the frame, which also keeps
        // the blend below from dividing by zero.
        if (keys.All(k => k.Frame < frame) || prev.Frame == next.Frame)
        {
            EyeKey last = prev;
            last = last with { Frame = frame };
            return last;
        }
        // linear blend, e.g. keys at frame 0 (X 0) and frame 10 (X 4) give X 2 at frame 5 (t =
        // 0.5); at frame 12 the frame-10 key is held instead.
        double t = (double)(frame - prev.Frame) / (next.Frame - prev.Frame);
        return new EyeKey(frame,
            prev.X + (next.X - prev.X) * t,
            prev.Y + (next.Y - prev.Y) * t,
            prev.Z + (next.Z - prev.Z) * t);
    }

    //clicking a direction picture sets the eyes at this frame
    private void PickEyes(int direction, bool far)
    {
        int role = FaceRole, frame = KeyFrame;
        // FaceRole is already clamped to at least 0, so only the upper bound needs checking, which
        // matters when there are no roles.
        if (role >= Part.Roles.Count) return;
        (double x, double y) = EyeAngles(direction, far);
        try
        {
            Change(() =>
            {
                List<EyeKey> keys = EyeKeysOf(role);
                // without this rest key at frame 0, EyesAt would hold the new look backwards to
                // the start of the cut.
                if (keys.Count == 0 && frame > 0)
                    keys.Add(new EyeKey(0, 0, EyeRestY, 0)); //picking a look only changes it from here on
                // any key already on this frame is replaced, never doubled.
                keys.RemoveAll(k => k.Frame == frame);
                keys.Add(new EyeKey(frame, x, y, 0));
                SetEyeKeys(role, keys);
            });
        }
        catch (Exception ex)
        {
            _main.Message = ex.Message;
        }
    }

    [RelayCommand]
    private void AddEyeKey() => AddEyeKeyAt(FaceRole, KeyFrame);

    public void AddEyeKeyAt(int role, int frame)
    {
        if (role < 0 || role >= Part.Roles.Count) return;
        Change(() =>
        {
            // a new key gets the rest look straight ahead; the same frame-0 rest seed as in
            // PickEyes keeps earlier frames unchanged.
            List<EyeKey> keys = EyeKeysOf(role);
            if (keys.Count == 0 && frame > 0)
                keys.Add(new EyeKey(0, 0, EyeRestY, 0));
            keys.RemoveAll(k => k.Frame == frame);
            keys.Add(new EyeKey(frame, 0, EyeRestY, 0));
            SetEyeKeys(role, keys);
        });
    }

    [RelayCommand]
    private void DeleteEyeKey()
    {
        int role = FaceRole, frame = KeyFrame;
        Change(() =>
        {
            List<EyeKey> keys = EyeKeysOf(role);
            keys.RemoveAll(k => k.Frame == frame);
            SetEyeKeys(role, keys);
        });
    }

    //moving an eye key to a free frame while dragging
    public bool MoveEyeKey(int role, int from, int to)
    {
        // moves are accepted only while a drag is in progress, and a key is never dropped onto
        // another key's frame.
        if (!_dragging || role < 0 || role >= Part.Roles.Count || from == to) return false;
        List<EyeKey> keys = EyeKeysOf(role);
        // the target is clamped to the cut, e.g. a drop at 55 on a 40-frame cut lands on 40.
        to = Math.Clamp(to, 0, LastFrameOf(Part.Roles[role].BinFile));
        if (keys.Any(k => k.Frame == to)) return false;
        int index = keys.FindIndex(k => k.Frame == from);
        if (index < 0) return false;
        EyeKey key = keys[index] with { Frame = to };
        keys[index] = key;
        SetEyeKeys(role, keys);
        AfterEdit(false);
        return true;
    }

    private void PickLip(int shape)
    {
        int role = FaceRole, frame = KeyFrame;
        // mouth shapes run from 1 to 11, matching the eleven lip pictures; 1 is the closed mouth.
        if (role >= Part.Roles.Count || shape < 1 || shape > 11) return;
        try
        {
            Change(() =>
            {
                Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
                List<PoseKey> lips = all[PoseWords.Lips];
                StartTalking(role, lips);
                // if the frame is 0 or the last frame, this removes the closed key StartTalking
                // just added and puts the picked shape there instead.
                lips.RemoveAll(k => k.Frame == frame);
                lips.Add(new PoseKey(frame, shape));
                SetPoseKeys(role, all);
            });
        }
        catch (Exception ex)
        {
            _main.Message = ex.Message;
        }
    }

    //a mouth shape shows between two mouth keys, so the first mouth shape
    //opens a talking: closed at the first frame and at the last
    private void StartTalking(int role, List<PoseKey> list)
    {
        if (list.Count > 0) return;
        // for example, with a last frame of 40, picking shape 4 at frame 12 on an empty lane
        // leaves keys 0:1, 12:4 and 40:1.
        int last = LastFrameOf(Part.Roles[role].BinFile);
        list.Add(new PoseKey(0, 1));
        // a one-frame cut (last 0) gets a single closed key.
        if (last > 0) list.Add(new PoseKey(last, 1));
    }

    [RelayCommand]
    private void AddLipKey()
    {
        int role = FaceRole, frame = KeyFrame;
        Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
        // a key already on the frame is left alone; this command only adds.
        if (all[PoseWords.Lips].Any(k => k.Frame == frame)) return;
        int current = PoseWords.PoseAt(all[PoseWords.Lips], frame);
        // the new key copies the shape showing now, falling back to closed when that value is
        // outside 1 to 11.
        PickLip(current is >= 1 and <= 11 ? current : 1);
    }

    [RelayCommand]
    private void DeleteLipKey() => DeletePoseKey(5);

    [RelayCommand]
    private void RemoveTalking()
    {
        int role = FaceRole;
        Change(() =>
        {
            Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
            // clearing the lane removes the talking entirely, so the face's own mouth shows again.
            all[PoseWords.Lips].Clear();
            SetPoseKeys(role, all);
        });
    }

    //the eyes and lips panel: the role's eyes now, and its mouth shapes; the
    //direction and lip pictures are built once per model
    private void RefreshEyesLips(int role, int frame,
        Dictionary<int, List<PoseKey>> keys)
    {
        if (!ShowEyesAndLips) return;
        List<EyeKey> eyesKeys = EyeKeysOf(role);
        (int direction, bool far, _) = NearestEyes(EyesAt(eyesKeys, frame));
        bool eyesHere = eyesKeys.Any(k => k.Frame == frame);
        string eyesNow = EyeDirectionNames[direction].ToUpperInvariant() +
            ", " + (far ? "WIDE" : "NATURAL");
        EyesTitle = eyesKeys.Count == 0 ? "EYES · NONE (THEY LOOK WHERE THE FACE PUTS THEM)" :
            eyesHere ? $"EYES · THE KEY AT FRAME {frame}: {eyesNow}" :
            $"EYES · FRAME {frame} SHOWS {eyesNow}";
        CanDeleteEyeKey = eyesHere;
        List<PoseKey> keysList = keys[PoseWords.Lips];
        HasLips = keysList.Count > 0;
        int now = PoseWords.PoseAt(keysList, frame);
        bool lipsHere = keysList.Any(k => k.Frame == frame);
        LipsTitle = keysList.Count == 0 ? "LIPS · NO TALKING (THE FACE'S OWN MOUTH)" :
            lipsHere ? $"LIPS · THE KEY AT FRAME {frame}" :
            $"LIPS · FRAME {frame} SHOWS {now}";
        CanDeleteLipKey = lipsHere;
        // exactly one key shows this warning because a mouth shape needs a key on each side.
        LipsWarning = keysList.Count == 1
            ? "A mouth shape shows only between two mouth keys: add another "
              + "(the talking runs from the first to the last)."
            : "";
        // the pictures are rebuilt when the model changes or when either collection does not hold
        // its full set.
        if (_eyesBuiltFor != _pictureModel || SmallEyePictures.Count != 9 || LipPictures.Count != 11)
        {
            _eyesBuiltFor = _pictureModel;
            (ObservableCollection<PosePicture> Pictures, bool Far)[] collections =
            {
                (SmallEyePictures, false), (BigEyePictures, true)
            };
            foreach ((ObservableCollection<PosePicture> pictures, bool wide) in collections)
            {
                pictures.Clear();
                for (int i = 0; i < 9; i++)
                {
                    // the loop variable is copied so each command keeps its own direction; the
                    // lambdas would otherwise all see the loop's final value.
                    int number = i;
                    pictures.Add(new PosePicture
                    {
                        Number = number, Label = EyeDirectionNames[number],
                        Pick = new RelayCommand(() => PickEyes(number, wide)),
                        Image = _pictureModel != null && _posePictures.TryGetValue(
                            (_pictureModel, -1, number + (wide ? 100 : 0)), out Bitmap? image)
                            ? image : null
                    });
                }
            }
            LipPictures.Clear();
            // lip shape pictures are cached under shift 5 by shape number; a missing bitmap leaves
            // the picture without an image.
            for (int shape = 1; shape <= 11; shape++)
            {
                int number = shape;
                LipPictures.Add(new PosePicture
                {
                    Number = number, Label = number == 1 ? "1 · closed" : $"{number}",
                    Pick = new RelayCommand(() => PickLip(number)),
                    Image = _pictureModel != null && _posePictures.TryGetValue(
                        (_pictureModel, 5, number), out Bitmap? image) ? image : null
                });
            }
        }
        foreach (PosePicture picture in SmallEyePictures)
            picture.IsSelected = eyesKeys.Count > 0 && picture.Number == direction && !far;
        foreach (PosePicture picture in BigEyePictures)
            picture.IsSelected = eyesKeys.Count > 0 && picture.Number == direction && far;
        foreach (PosePicture picture in LipPictures)
            picture.IsSelected = keysList.Count > 0 && picture.Number == now;
    }

    //draws each wanted picture: eye looks (numbers past 100 are wide) at their
    //angles, the other lanes by their pose number
    private static List<((int Shift, int Number) Wanted, int[] Pixels)> DrawEyesLips(WrsModel model, Clip stance,
        IEnumerable<(int Shift, int Number)> wanted) =>
        wanted.Select(w =>
        {
            // shift -1 marks eye looks: 103 splits into direction 3 (103 % 100) and wide (103 >=
            // 100).
            if (w.Shift == -1)
            {
                (double x, double y) = EyeAngles(w.Number % 100, w.Number >= 100);
                return (w, PosePictures.RenderDetail(model, stance, true, x, y, 0, PictureSize));
            }
            return (w, PosePictures.RenderDetail(model, stance, false, 0, 0, w.Number, PictureSize));
        }).ToList();

    //the lanes of a role's key grid: face and hands, and eyes and lips with their panel
    public List<(int Shift, string Name, List<(int Frame, string Label)> Keys)> LanesOf(int role)
    {
        Dictionary<int, List<PoseKey>> keys = PoseKeysOf(role);
        List<(int Shift, string Name, List<(int Frame, string Label)> Keys)> lanes = new()
        {
            (PoseWords.Face, "face", Lane(PoseWords.Face)),
            (PoseWords.LeftHand, "left hand", Lane(PoseWords.LeftHand)),
            (PoseWords.RightHand, "right hand", Lane(PoseWords.RightHand))
        };
        if (ShowEyesAndLips)
        {
            // the eye lane uses shift -1, the same marker MovePoseKey and AddPoseKeyAt use to pass
            // work to the eye methods.
            lanes.Add((-1, "eyes", EyeKeysOf(role).Select(k => (k.Frame, EyeArrow(k))).ToList()));
            lanes.Add((PoseWords.Lips, "lips", Lane(PoseWords.Lips)));
        }
        return lanes;

        List<(int Frame, string Label)> Lane(int shift)
        {
            List<PoseKey> list = keys[shift];
            // each key is labelled with the pose that PoseAt gives at the key's own frame.
            return list.Select(k => (k.Frame,
                PoseWords.PoseAt(list, k.Frame).ToString(CultureInfo.InvariantCulture))).ToList();
        }
    }

    public bool IsFaceTab => Tab == "face";

    [RelayCommand]
    private void TabFace()
    {
        Tab = "face";
        // the face tab turns WithContext off before loading its pictures and refreshing the panel.
        WithContext = false;
        LoadPosePicturesAsync();
        RefreshFaceHands();
    }

    public ObservableCollection<PosePicture> FacePictures { get; } = new();
    public ObservableCollection<PosePicture> LeftHandPictures { get; } = new();
    public ObservableCollection<PosePicture> RightHandPictures { get; } = new();

    public bool HasFaceWarning => FaceWarning.Length > 0;
    public bool HasPicturesNote => PicturesNote.Length > 0;

    //the role the face panel edits, and the frame its keys go on
    private int FaceRole => Math.Clamp(RoleIndex, 0, Math.Max(0, Part.Roles.Count - 1));
    private int KeyFrame
    {
        get
        {
            // when the panel's role has no animation entry, the first role's timing is used; with
            // no entries at all the key frame is 0.
            RoleAnimation? info = Animation.Roles.FirstOrDefault(x => x.Index == FaceRole)
                ?? (Animation.Roles.Count > 0 ? Animation.Roles[0] : null);
            // the role loops only when both its own loop and the global Loop are on; the
            // fractional frame is rounded to the nearest key frame.
            return info == null ? 0
                : (int)Math.Round(Timing.FrameAt(Picture, info.Speed, info.Loop && Loop,
                    info.LastFrame, AsInGame));
        }
    }

    //the keys of each pose shift a role's word carries right now
    public Dictionary<int, List<PoseKey>> PoseKeysOf(int role)
    {
        if (role < 0 || role >= Part.Roles.Count)
        {
            // an out-of-range role gets an empty list for every rig, so lane lookups by shift
            // still find an entry.
            return PoseWords.Rigs.ToDictionary(r => r, _ => new List<PoseKey>());
        }
        (int face, List<(int Frame, uint Value)> words) =
            PoseWords.Read(Part.Roles[role].Bin);
        return PoseWords.Keys(words, face);
    }

    //the keys are composed back into the role's bin with its face, and the
    //clip cached for that bin is dropped
    private void SetPoseKeys(int role, Dictionary<int, List<PoseKey>> keys)
    {
        RoleDoc doc = Part.Roles[role];
        // the face value is read from the bin as it is now and written back unchanged with the new
        // keys.
        int face = PoseWords.Read(doc.Bin).PoseLast;
        foreach (List<PoseKey> list in keys.Values)
            list.Sort((a, b) => a.Frame.CompareTo(b.Frame));
        // the lists are sorted in place first, so the dictionary passed in is also left in frame
        // order.
        doc.Bin = PoseWords.Write(doc.Bin, PoseWords.Compose(keys, face));
        // dropping the cached clip makes the next draw rebuild it from the new bin.
        _clips.Remove(doc.BinFile);
    }

    private void PickPose(int shift, int pose)
    {
        int role = FaceRole, frame = KeyFrame;
        if (role >= Part.Roles.Count) return;
        try
        {
            Change(() =>
            {
                Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
                List<PoseKey> keys = all[shift];
                int at = keys.FindIndex(k => k.Frame == frame);
                // a key already on the frame only has its pose replaced, so no hold key is added.
                if (at >= 0) keys[at] = new PoseKey(frame, pose);
                else
                {
                    // for example, a last frame of 30, one key at 0 and a pick of pose 5 at frame
                    // 10 adds 30:5 and then 10:5, so pose 5 runs to the end.
                    HoldToEnd(role, keys, frame, pose);
                    keys.Add(new PoseKey(frame, pose));
                }
                SetPoseKeys(role, all);
            });
        }
        catch (Exception ex)
        {
            _main.Message = ex.Message;
        }
    }

    private void AddPoseKey(int shift)
    {
        int role = FaceRole, frame = KeyFrame;
        Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
        if (all[shift].Any(k => k.Frame == frame)) return;
        int current = PoseWords.PoseAt(all[shift], frame);
        // pose 0 is treated as no pose, so the new key starts at pose 1.
        PickPose(shift, current == 0 ? 1 : current);
    }

    [RelayCommand]
    private void AddFaceKey() => AddPoseKey(PoseWords.Face);

    [RelayCommand]
    private void AddLeftHandKey() => AddPoseKey(PoseWords.LeftHand);

    [RelayCommand]
    private void AddRightHandKey() => AddPoseKey(PoseWords.RightHand);

    private void DeletePoseKey(int shift)
    {
        int role = FaceRole, frame = KeyFrame;
        Change(() =>
        {
            Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
            all[shift].RemoveAll(k => k.Frame == frame);
            SetPoseKeys(role, all);
        });
    }

    [RelayCommand]
    private void DeleteFaceKey() => DeletePoseKey(20);

    [RelayCommand]
    private void DeleteLeftHandKey() => DeletePoseKey(15);

    [RelayCommand]
    private void DeleteRightHandKey() => DeletePoseKey(10);

    //moving a pose key to a free frame; a key stays within its cut
    public bool MovePoseKey(int role, int shift, int from, int to)
    {
        // shift -1 is the eye lane, whose keys live in the eyes file rather than the bin.
        if (shift == -1) return MoveEyeKey(role, from, to);
        if (!_dragging || role < 0 || role >= Part.Roles.Count || from == to) return false;
        Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
        List<PoseKey> keys = all[shift];
        int last = LastFrameOf(Part.Roles[role].BinFile);
        to = Math.Clamp(to, 0, last);
        // a drop onto a frame that already has a key is refused, so the grid never shows two keys
        // on one frame.
        if (keys.Any(k => k.Frame == to)) return false;
        int index = keys.FindIndex(k => k.Frame == from);
        if (index < 0) return false;
        PoseKey key = keys[index] with { Frame = to };
        keys[index] = key;
        SetPoseKeys(role, all);
        AfterEdit(false);
        return true;
    }

    //a key on a free frame of the lane, holding the pose of the frame it is
    //dropped on
    public void AddPoseKeyAt(int role, int shift, int frame)
    {
        if (role < 0 || role >= Part.Roles.Count)
            return;
        if (shift == -1)
        {
            AddEyeKeyAt(role, frame);
            return;
        }
        Change(() =>
        {
            Dictionary<int, List<PoseKey>> all = PoseKeysOf(role);
            // returning here ends only the lambda, so Change still runs with nothing altered.
            if (all[shift].Any(k => k.Frame == frame)) return;
            int held = PoseWords.PoseAt(all[shift], frame);
            //a lips key opens a talking, the other lanes hold their pose to the end
            if (shift == PoseWords.Lips)
                StartTalking(role, all[shift]);
            else
                HoldToEnd(role, all[shift], frame, held == 0 ? 1 : held);
            // StartTalking or HoldToEnd may already have put a key on this frame (frame 0 or the
            // last frame), so it is not added twice.
            if (!all[shift].Any(k => k.Frame == frame))
                all[shift].Add(new PoseKey(frame, held == 0 ? 1 : held));
            SetPoseKeys(role, all);
        });
    }

    //a key after all the others holds its pose to the cut's end
    private void HoldToEnd(int role, List<PoseKey> list, int frame, int pose)
    {
        int last = LastFrameOf(Part.Roles[role].BinFile);
        // the hold key is added only when the new key would be later than every existing one and
        // is before the last frame.
        if (list.All(k => k.Frame < frame) && frame < last)
            list.Add(new PoseKey(last, pose));
    }

    //which wear to draw a role's pictures in: odd roles wear the receiver's,
    //except in aerial parts
    private AttireChoice AttireForRole(int role) =>
        role % 2 != 0 && Part.Type != "aerial" ? ReceiverAttire : AttackerAttire;
}
