/*
 * Turns a caller's item count into a fixed number of int progress units reported through an
 * IProgress<int>, and polls a shared stop flag after every unit. Start, or SetPercentTo followed
 * by SetLength, fixes a band that runs from the current position up to a percentage of Size, and
 * sets how many items equal one unit. Show(current) is then called with the running item count,
 * and the parameterless Show fills the band to its end. Bands can be chained, because each new
 * band starts where the last one ended, until Reset returns the position to zero.
 */
using System;
using jp.co.obronex.clientApp.foundation.logger;

namespace jp.co.obronex.clientApp.common
{
    public class ProgressBarEx
    {
        public const string CANCEL_MSG = "処理を中断しました。";
        /// <summary>
        /// Total number of units for the whole job; only SetPercentTo reads it, so a change takes
        /// effect at the next Start or SetPercentTo.
        /// </summary>
        public int Size;

        private IProgress<int> _progress;
        /// <summary>
        /// _curPos is the last unit reported and only grows between Resets; _posFrom and _posTo
        /// bound the current band.
        /// </summary>
        private int _posFrom, _posTo, _curPos;
        /// <summary>
        /// _step is the number of items per unit, and _nextStep is the item count at which the next
        /// unit is due.
        /// </summary>
        private double _step, _nextStep;

        public ProgressBarEx(IProgress<int> thisProgress, int size)
        {
            // ★コンストラクタで進捗度表示用のインスタンスを受け取る
            // ※”Progress<int>”の代わりでも可
            // ※IProgressの具象クラスなら何でもOK
            // 　但し、データ型は”int”にすること 
            _progress = thisProgress;
            Size = size;
            // Starts with a band over all of Size from position zero.
            SetPercentTo();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void Reset()
        {
            // Only the position is cleared; the band limits and step keep their values until the
            // next SetPercentTo or Start.
            _curPos = 0;
        }

        /// <summary>
        /// 進捗度合算
        /// </summary>
        /// <param name="percentTo"></param>
        public void SetPercentTo(int percentTo = 100)
        {
            _posFrom = _curPos;
            // Example: Size 200 and percentTo 50 give _posTo 100, so the band runs from wherever
            // _curPos stands up to 100.
            _posTo = (int)(percentTo * 0.01 * Size);
        }

        /// <summary>
        /// 進捗度計算（ステップ）
        /// </summary>
        public void SetLength(int length)
        {
            // Example: a band from 30 to 80 with length 700 gives a step of 14 items per unit. A
            // zero length, or a band that ends below the current position, gives a step of zero or
            // less, which is replaced by 1.
            _step = (double)length / (_posTo - _posFrom);
            if (_step <= 0) _step = 1;
            _nextStep = _step;
        }

        /// <summary>
        /// 進捗へ計算
        /// </summary>
        /// <param name="length"></param>
        /// <param name="percentTo"></param>
        public void Start(int length, int percentTo = 100)
        {
            // ★まずは現在の進捗度合からの総合算を求める
            SetPercentTo(percentTo);

            // ★対象データ量から1ステップ当たりの進捗度合を求める
            SetLength(length);
        }

        /// <summary>
        /// 進捗度計算（ステップ）
        /// </summary>
        public void SetLength(long length)
        {
            // Same computation as the int overload, for counts beyond int range.
            _step = (double)length / (_posTo - _posFrom);
            if (_step <= 0) _step = 1;
            _nextStep = _step;
        }

        /// <summary>
        /// 進捗へ計算
        /// </summary>
        /// <param name="length"></param>
        /// <param name="percentTo"></param>
        public void Start(long length, int percentTo = 100)
        {
            // ★まずは現在の進捗度合からの総合算を求める
            SetPercentTo(percentTo);

            // ★対象データ量から1ステップ当たりの進捗度合を求める
            SetLength(length);
        }

        /// <summary>
        /// 進捗度更新
        /// </summary>
        /// <param name="current"></param>
        public void Show(int current)
        {
            // ★ワーカースレッドからの変更通知は最後のアイテム(or完了したらすぐ処理を抜ける)
            // 　処理を終了したらこのメソッドを抜ける
            while (_nextStep <= current)
            {
                // ★”Report”メソッドの呼び出しで、”IProgress”のインスタンス生成時に
                // 　呼ばれる。
                // ★”_curPos"は”int”型でなければならない
                if (_curPos < _posTo)
                {
                    // Units stop at _posTo, but _nextStep still advances so the loop ends once
                    // current is passed; a large jump in current reports several units in one
                    // call.
                    _curPos++;
                    _progress.Report(_curPos);

                    // ★既存データ削除でキャンセルされた場合はキャンセル処理を呼び、例外処理にスローする
                    CheckCancel();
                }
                _nextStep += _step;
            }
        }

        /// <summary>
        /// 進捗度更新
        /// </summary>
        /// <param name="current"></param>
        public void Show(long current)
        {
            // ★ワーカースレッドからの変更通知は最後のアイテム(or完了したらすぐ処理を抜ける)
            // 　処理を終了したらこのメソッドを抜ける
            while (_nextStep <= current)
            {
                // ★”Report”メソッドの呼び出しで、”IProgress”のインスタンス生成時に
                // 　呼ばれる。
                // ★”_curPos"は”int”型でなければならない
                if (_curPos < _posTo)
                {
                    _curPos++;
                    _progress.Report(_curPos);

                    // ★既存データ削除でキャンセルされた場合はキャンセル処理を呼び、例外処理にスローする
                    CheckCancel();
                }
                _nextStep += _step;
            }
        }

        /// <summary>
        /// 進捗度更新
        /// </summary>
        public void Show()
        {
            // ★ワーカースレッドからの変更通知は最後のアイテム(or完了したらすぐ処理を抜ける)
            // 　処理を終了したらこのメソッドを抜ける
            while (_curPos < _posTo)
            {
                // ★”Report”メソッドの呼び出しで、”IProgress”のインスタンス生成時に
                // 　呼ばれる。
                // ★"_curPos"は"int"型でなければならない
                _curPos++;
                // Advances one unit at a time to the band end, reporting and checking cancellation
                // for each unit, so the receiver sees every intermediate value.
                _progress.Report(_curPos);

                // ★既存データ削除でキャンセルされた場合はキャンセル処理を呼び、例外処理にスローする
                CheckCancel();
            }
        }

        /// <summary>
        /// 変換の中断が命令された場合、中断メッセージ表示、及び
        /// "OperationCanceledException"例外をスローする。
        /// </summary>
        public void CheckCancel()
        {
            // The flag lives in a shared singleton, so another thread can set it; because Show
            // calls this after each Report, the unit just reported is shown before the stop.
            if (CommonVar.Instance.StopConvertProcFlag)
            {
                Logger.Output.Info(CANCEL_MSG);
                // Callers unwinding from Show see a plain Exception whose message is CANCEL_MSG,
                // already logged at info level.
                throw new Exception(CANCEL_MSG);
            }
        }

        /// <summary>
        /// Calling with 1 through 70 in order writes one character of the scale each, and 71 writes
        /// the rest of it. Values below 1 make Substring throw, and values above 71 write nothing.
        /// </summary>
        public static void ShowProgress(int percent71)
        {
            string s = "0%....10%....20%....30%....40%....50%....60%....70%....80%....90%....100%";
            if (percent71 < 71)
            {
                Console.Write(s.Substring(percent71 - 1, 1));
            }
            else if (percent71 == 71)
            {
                Console.Write(s.Substring(percent71 - 1, s.Length - percent71 + 1));
            }
        }
    }
}
