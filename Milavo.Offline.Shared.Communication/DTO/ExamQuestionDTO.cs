/*
 * Models an exam question whose answers are stored as a compact JSON string and turned, on first
 * read, into bindable answer objects. ExamAnswer2DTO is only the JSON shape, with short keys.
 * ExamAnswerDTO is the bindable form and adds a Selected flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Milavo.Offline.Shared.Communication.DTO
{
    public partial class ExamQuestionDTO : DTOBase
    {
        [ObservableProperty]
        private int id;

        [ObservableProperty]
        private string question;


        /// <summary>
        /// Answers is parsed from this only while no answers are cached, so changing it later
        /// leaves an existing Answers list unchanged.
        /// </summary>
        [ObservableProperty]
        public string answersJson;

        private ObservableCollection<ExamAnswerDTO>? _answers;

        public ObservableCollection<ExamAnswerDTO>? Answers {
            get
            {
                // Parses lazily. For example, [{"t":"A","v":true,"score":2}] yields one answer
                // with Text A, IsCorrect true, Score 2 and Selected false. Empty or whitespace
                // JSON leaves the result null.
                if (this._answers is null && !string.IsNullOrWhiteSpace(AnswersJson))
                {
                    var parsedAnswers = JsonSerializer.Deserialize<List<ExamAnswer2DTO>>(AnswersJson);
                    this._answers = new ObservableCollection<ExamAnswerDTO>(
                        parsedAnswers.Select(a => new ExamAnswerDTO
                        {
                            Text = a.Text,
                            IsCorrect = a.IsCorrect,
                            Score = a.Score
                        })
                    );
                }
                return this._answers;
            }
            set {
                // Setting null clears the cache, so the next read parses AnswersJson again.
                this._answers = value;
                this.OnPropertyChanged(nameof(Answers));
            }
        }

        [ObservableProperty]
        private string description;

        [ObservableProperty]
        private string pictureData;

        [ObservableProperty]
        private int score;

        [ObservableProperty]
        private ExamAnswerFeedback feedback;

        [ObservableProperty]
        private int time;

        [ObservableProperty]
        private int examId;
    }

    public class ExamAnswer2DTO : DTOBase
    {
        [JsonPropertyName("t")]
        public string Text { get; set; }
        [JsonPropertyName("v")]
        public bool IsCorrect { get; set; }
        [JsonPropertyName("score")]
        public int Score { get; set; }
    }

    public partial class ExamAnswerDTO : DTOBase
    {
        [ObservableProperty]
        private string text;

        [ObservableProperty]
        private bool isCorrect;

        [ObservableProperty]
        private bool selected;

        [ObservableProperty]
        private int score;
    }
}
